// Stand-in for Valheim's ZPackage: the network message type that Jotunn's config receive method takes
// (Almanac finds that method by its parameter types); the Jotunn stand-in writes and reads its strings in order.
public class ZPackage
{
    private readonly System.Collections.Generic.Queue<string> m_strings = new System.Collections.Generic.Queue<string>();

    public void Write(string value) => m_strings.Enqueue(value);
    public string ReadString() => m_strings.Dequeue();
}
