/*
 * Carries a fixed record for one source: a console filter level, an own-rule flag and two counts.
 */
using BepInEx.Configuration;

namespace ZalraRia.Almanac.Runtime.Utilities {
  /// <summary>
  /// The constructor is internal, so only this assembly can create instances.
  /// </summary>
  public sealed class LoggingSource{internal LoggingSource(string source,ZalraRia.Cyribex.Crucible.ConsoleFilterLevel level,bool own,long written,long hidden){Source=source;Level=level;HasOwnRule=own;Written=written;Hidden=hidden;}public string Source{get;}public ZalraRia.Cyribex.Crucible.ConsoleFilterLevel Level{get;}public bool HasOwnRule{get;}public long Written{get;}public long Hidden{get;}}
}
