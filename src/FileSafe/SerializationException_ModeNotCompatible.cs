/*
 * Serialization exception that carries a mode string supplied by the thrower; the constructor only
 * stores it.
 */
using System.Runtime.Serialization;

namespace CMN_Patterns.FileSafe
{
    public class SerializationException_ModeNotCompatible : SerializationException
    {
        public string Mode { get; set; }

        public SerializationException_ModeNotCompatible(string mode)
        {
            Mode = mode;
        }
    }
}
