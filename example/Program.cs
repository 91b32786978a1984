// The start: what the mod loader and the game's executable do, in the folder it runs in.
using UnityEngine;

// The mod loader adds each plugin to its own game object before the game starts.
new GameObject("BepInEx_Manager").AddComponent<EmeraudeAdmin.Plugin>();
if (!Game.StartMode(args)) return 1;
Game.Run();
return 0;
