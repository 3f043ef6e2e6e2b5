using System.IO;
using System.Text;

namespace BTFlasher
{
    /// <summary>
    /// Writes everything it is given to two writers, so console output also reaches the log file.
    /// </summary>
    internal class TeeTextWriter : TextWriter
    {
        readonly TextWriter first;
        readonly TextWriter second;

        public TeeTextWriter(TextWriter first, TextWriter second)
        {
            this.first = first;
            this.second = second;
        }

        /// <summary>The encoding of the first writer, the console.</summary>
        public override Encoding Encoding
        {
            get { return first.Encoding; }
        }

        public override void Write(char value)
        {
            first.Write(value);
            second.Write(value);
        }
    }
}
