/*
 * Exception carrying only a message, thrown by ProtocolIntegration.Parse for rejected links.
 */
namespace Gallato
{
    public sealed class SafeException : System.Exception
    {
        public SafeException(string message) : base(message) { }
    }
}
