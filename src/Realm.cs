/*
 * Pairs a name with a host string, stored as public writable fields that the constructor sets.
 */
namespace CyviVex
{
    internal sealed class Realm
    {
        public string Name;
        public string Host;

        public Realm(string name, string host)
        {
            Name = name;
            Host = host;
        }
    }
}
