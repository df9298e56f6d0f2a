// Stand-in for Unity Netcode for GameObjects (Unity.Netcode namespace): written from the plug-in's calls; not Unity's code.
using System.Runtime.CompilerServices;

// The plug-in and the game override NetworkBehaviour.__getTypeName as "protected internal".
[assembly: InternalsVisibleTo("LevelDown")]
[assembly: InternalsVisibleTo("Game")]
