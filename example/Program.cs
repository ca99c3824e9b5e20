/*
 * Shows a caller the library: a Subject notifying two observers, and a file written twice through
 * FileStreamSafeWrite.
 */
using System;
using System.IO;
using System.Text;
using CMN_Patterns.FileSafe;
using CMN_Patterns.Observer;

namespace CMN_Patterns.Example
{
    /// <summary>
    /// Prints each notification it receives, prefixed with the name given at construction.
    /// </summary>
    class PrintObserver : IObserver
    {
        private string m_strName;

        public PrintObserver(string name)
        {
            m_strName = name;
        }

        public void Update(object subject, int nMsgNotify, object parameter)
        {
            Console.WriteLine(m_strName + " received message " + nMsgNotify + " with " + parameter);
        }
    }

    class Program
    {
        static void Write(string path, string text)
        {
            // Close commits the bytes to path, and the using block disposes the writer even if a
            // step inside throws.
            using(FileStreamSafeWrite writer = new FileStreamSafeWrite(path))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                writer.FileStream.Write(bytes, 0, bytes.Length);
                writer.Close();
            }
            // Reads the file back only after the using block has released the writer.
            Console.WriteLine(path + " now holds: " + File.ReadAllText(path));
        }

        static void Main()
        {
            Subject subject = new Subject();
            subject.Attach(new PrintObserver("first"));
            subject.Attach(new PrintObserver("second"));
            // Both observers print message 42 with "hello", in the order they were attached.
            subject.Notify(42, "hello");

            string path = Path.Combine(Path.GetTempPath(), "cmn_patterns_example.txt");
            // The first call creates the file and the second replaces its content.
            Write(path, "created");
            Write(path, "replaced");
            File.Delete(path);
        }
    }
}
