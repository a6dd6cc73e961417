/*
 * Icon picture box that draws MaterialIcons glyphs with the WinForms Material Design font.
 */
using FontAwesome.Sharp;

namespace DordaZo.Extensions
{
    public class MaterialPictureBox : IconPictureBox<MaterialIcons>
    {
        public MaterialPictureBox() : base(MaterialDesignFont.WinForms.Value)
        { }
    }
}
