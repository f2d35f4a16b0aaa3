/*
 * Regular expressions that pick image file paths out of text or binary content.
 */
using System.Text.RegularExpressions;

namespace get_maya_infos
{
    public static class PythonFuncs
    {
        public static readonly string testpat = @"(?:jpg|jpeg|iff|png|tif|exr|psd|tga|dds|hdr|hdri|rla|rpf|gif)";
        /// <summary>
        /// Captures a path after two NULs and before one NUL. The path starts with .. or a word
        /// character and ends in an image extension, and the lazy match stops at the first
        /// extension followed by NUL.
        /// </summary>
        public static readonly string pattern = @"\0\0((?:\.\.|\w)[a-zA-Z0-9\.\\/:\-_ ]*?(?:jpg|jpeg|iff|png|tif|exr|psd|tga|dds|hdr|hdri|rla|rpf|gif))\0";
        public static readonly System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(pattern, RegexOptions.IgnoreCase);
        public static readonly System.Text.RegularExpressions.Regex test = new System.Text.RegularExpressions.Regex(testpat, RegexOptions.IgnoreCase);
    }
}
