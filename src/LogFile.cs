/*
 * Sends console output to the console when a debugger is attached, and otherwise to a log file
 * beside the executable. Each WriteLine(string) gets a local timestamp in front. LogFile.Open
 * installs an AddTimePrefixPipe as Console.Out, and Close releases the file.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;

namespace MewDownloader
{
    class AddTimePrefixPipe : TextWriter
    {
        TextWriter output;
        public AddTimePrefixPipe(TextWriter output)
        {
            this.output = output;
        }
        public override Encoding Encoding 
        {
            get 
            {
                return Encoding.Default;
            }
        }

        /// <summary>
        /// Every character reaches the wrapped writer through this method, including the characters
        /// of prefixed lines.
        /// </summary>
        public override void Write(char c)
        {
            output.Write(c);
        }

        public override void WriteLine(string content)
        {
            // Base WriteLine writes the text and the newline through Write(char). The format
            // overloads of TextWriter end here too, so Console.WriteLine(format, args) lines also
            // start with a "yyyy/MM/dd HH:mm:ss.fff " stamp.
            base.WriteLine(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + content);
        }
    }

    public class LogFile
    {
        private FileStream file;
        private StreamWriter fileWriter;
        private bool isOpening;
        public void Open(string filename)
        {
            // A second Open while the log is open does nothing, so the pipe is installed only
            // once.
            if(isOpening)
            {
                return;
            }
            isOpening = true;
            if(IsRunInVS())
            {
                Console.SetOut(new AddTimePrefixPipe(Console.Out));
            }
            else
            {
                string logFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "//" + filename;
                // Append: a log that could not be moved to the backup is kept whole, with the new
                // log after it.
                file = File.Open(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                fileWriter = new StreamWriter(file);
                fileWriter.AutoFlush = true;
                Console.SetOut(new AddTimePrefixPipe(fileWriter));              
            }
                  
        }

        public void Close()
        {
            if(!isOpening)
            {
                return;
            }
            isOpening = false;
            if(null != fileWriter)
            {
                fileWriter.Close();
            }
            if(null != file)
            {
                file.Close();
            }
        }

        private static bool IsRunInVS()
        {
            return System.Diagnostics.Debugger.IsAttached;
        }
    }
}
