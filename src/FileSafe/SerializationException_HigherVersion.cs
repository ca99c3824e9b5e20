/*
 * Serialization exception that carries an int version supplied by the thrower; the constructor
 * only stores it.
 */
using System.Runtime.Serialization;

namespace CMN_Patterns.FileSafe
{
    public class SerializationException_HigherVersion : SerializationException
    {
        public int ReadVersion { get; set; }

        public SerializationException_HigherVersion(int readVersion)
        {
            ReadVersion = readVersion;
        }
    }
}
