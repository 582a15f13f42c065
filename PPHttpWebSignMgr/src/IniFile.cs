using System.Runtime.InteropServices;
using System.Text;

namespace PPHttpWebSignMgr
{
    /// <summary>
    /// Thin wrapper over the Win32 private-profile calls for one file path.
    /// </summary>
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void Write(string key, string val, string section)
        {
            WritePrivateProfileString(section, key, val, this.path);
        }

        public string Read(string key, string section)
        {
            // Values longer than 254 characters are cut off; a missing key gives "".
            StringBuilder sb = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", sb, 255, this.path);
            return sb.ToString();
        }
    }
}
