// Stand-in for Valheim's Localize component: marks a text that the game translates; Almanac removes it from the
// menu button it clones so its own caption stays.
using UnityEngine;

public class Localize : MonoBehaviour
{
}
