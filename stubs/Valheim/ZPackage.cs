// Stand-in for Valheim's ZPackage: the network message type that Jotunn's config receive method takes
// (Almanac finds that method by its parameter types).
public class ZPackage
{
}
