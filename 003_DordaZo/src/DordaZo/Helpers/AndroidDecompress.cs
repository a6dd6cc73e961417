using System.Text;

namespace DordaZo.Helpers
{
    /// <summary>
    /// Turns the binary XML of an APK's AndroidManifest.xml (string pool + start/end tag chunks) back into
    /// text XML. Attribute names are written without their namespace prefix; an attribute without a string
    /// value is written as its number when typed as an integer (versionCode), else as "resourceID 0x..." with its data.
    /// </summary>
    public class AndroidDecompress
    {
        private const int endDocTag = 0x00100101;
        private const int startTag = 0x00100102;
        private const int endTag = 0x00100103;

        public string decompressXML(byte[] xml)
        {
            var sb = new StringBuilder();
            int numbStrings = LEW(xml, 4 * 4);
            int sitOff = 0x24;                        // string index table
            int stOff = sitOff + numbStrings * 4;     // string table
            int xmlTagOff = LEW(xml, 3 * 4);
            for (int ii = xmlTagOff; ii < xml.Length - 4; ii += 4)
            {
                if (LEW(xml, ii) == startTag)
                {
                    xmlTagOff = ii;
                    break;
                }
            }

            int off = xmlTagOff;
            while (off + 6 * 4 <= xml.Length)
            {
                int tag0 = LEW(xml, off);
                int nameSi = LEW(xml, off + 5 * 4);
                if (tag0 == startTag)
                {
                    int numbAttrs = LEW(xml, off + 7 * 4);
                    off += 9 * 4;
                    string name = CompXmlString(xml, sitOff, stOff, nameSi);
                    sb.Append('<').Append(name);
                    for (int ii = 0; ii < numbAttrs; ii++)
                    {
                        int attrNameSi = LEW(xml, off + 1 * 4);
                        int attrValueSi = LEW(xml, off + 2 * 4);
                        int attrType = xml[off + 3 * 4 + 3]; // 0x10 decimal, 0x11 hex integer
                        int attrResId = LEW(xml, off + 4 * 4);
                        off += 5 * 4;
                        string attrName = CompXmlString(xml, sitOff, stOff, attrNameSi);
                        string attrValue = attrValueSi != -1
                            ? CompXmlString(xml, sitOff, stOff, attrValueSi)
                            : attrType == 0x10 || attrType == 0x11 ? attrResId.ToString() : "resourceID 0x" + attrResId.ToString("x");
                        sb.Append(' ').Append(attrName).Append("=\"").Append(Utility.XmlEscape(attrValue, true)).Append('"');
                    }
                    sb.Append('>');
                }
                else if (tag0 == endTag)
                {
                    off += 6 * 4;
                    sb.Append("</").Append(CompXmlString(xml, sitOff, stOff, nameSi)).Append('>');
                }
                else
                {
                    break; // endDocTag or an unknown chunk ends the document
                }
            }
            return sb.ToString();
        }

        private static string CompXmlString(byte[] xml, int sitOff, int stOff, int strInd)
        {
            if (strInd < 0) return null;
            int strOff = stOff + LEW(xml, sitOff + strInd * 4);
            int strLen = ((xml[strOff + 1] << 8) & 0xff00) | (xml[strOff] & 0xff);
            var chars = new char[strLen];
            for (int ii = 0; ii < strLen; ii++)
            {
                chars[ii] = (char)(xml[strOff + 2 + ii * 2] | (xml[strOff + 3 + ii * 2] << 8));
            }
            return new string(chars);
        }

        // Little-endian 32-bit word at off.
        private static int LEW(byte[] arr, int off)
        {
            return arr[off + 3] << 24 | (arr[off + 2] & 0xff) << 16 | (arr[off + 1] & 0xff) << 8 | (arr[off] & 0xff);
        }
    }
}
