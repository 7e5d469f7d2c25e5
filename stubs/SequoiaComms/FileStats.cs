// Replacement for the SequoiaComms library: one entry of a file list, as the Offload tab's lists
// bind to it.
using System.Windows.Media;

namespace SequoiaComms
{
    public class FileStats
    {
        public string Name { get; set; }

        /// <summary>
        /// The size as the instrument lists it, thousands separators and all.
        /// </summary>
        public string Size { get; set; }

        public ImageSource icon { get; set; }

        public string Type { get; set; }
    }
}
