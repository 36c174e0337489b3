// Stand-in for the application core's check of names that become file or folder names.
using System.IO;
using System.Linq;

namespace Rendario.Applications.Common.Utils
{
    public static class FileNameHelper
    {
        /// <summary>True, with a message naming the field, when the name is empty, has characters a file name can't have or ends in a dot or space.</summary>
        public static bool IsInvalid(string name, string fieldName, out string message)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                message = fieldName + " must not be empty.";
            }
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                message = fieldName + " must not contain any of these characters: " + GetInvalidCharsList();
            }
            else if (name.EndsWith(".") || name.EndsWith(" "))
            {
                message = fieldName + " must not end with a dot or a space.";
            }
            else
            {
                message = null;
            }
            return message != null;
        }

        /// <summary>True when the folder and name together are in Unicode normalization form C, as file systems compare them.</summary>
        public static bool IsNormalized(string name, string folder, out string message)
        {
            bool normalized = Path.Combine(folder ?? string.Empty, name ?? string.Empty).IsNormalized();
            message = normalized ? null : "The name and folder must not contain characters in decomposed Unicode form.";
            return normalized;
        }

        /// <summary>The printable characters a file name can't have, separated by spaces.</summary>
        public static string GetInvalidCharsList()
        {
            return string.Join(" ", Path.GetInvalidFileNameChars().Where(c => !char.IsControl(c)));
        }
    }
}
