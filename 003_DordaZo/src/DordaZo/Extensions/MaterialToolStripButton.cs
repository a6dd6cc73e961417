/*
 * Tool strip button that shows MaterialIcons glyphs using the WinForms Material Design font.
 */
using FontAwesome.Sharp;

namespace DordaZo.Extensions
{
    public class MaterialToolStripButton : IconToolStripButton<MaterialIcons>
    {
        public MaterialToolStripButton() : base(MaterialDesignFont.WinForms.Value)
        { }
    }
}
