// Stand-in for the Lethal Casino mod (LethalCasino namespace): written from the plug-in's calls; not the casino mod's code.
using BepInEx;
using GameNetcodeStuff;
using LethalCasino.Custom;
using UnityEngine;

namespace LethalCasino
{
    [BepInPlugin("mrgrm7.LethalCasino", "Lethal Casino", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Logger.LogInfo("Lethal Casino loaded");
        }

        // Every player gets a luck controller once it exists in the scene.
        private void Update()
        {
            foreach (PlayerControllerB player in FindObjectsOfType<PlayerControllerB>())
            {
                if (player.GetComponent<CustomPlayerController>() != null) continue;
                player.gameObject.AddComponent<CustomPlayerController>().playerController = player;
            }
        }
    }
}

namespace LethalCasino.Custom
{
    public class CustomPlayerController : MonoBehaviour
    {
        private const float LuckinessDecayPerCall = 0.00005f;

        public float luckiness;
        public PlayerControllerB playerController;

        public void ProcessLuckiness()
        {
            luckiness = Mathf.Max(0f, luckiness - LuckinessDecayPerCall);
        }
    }
}
