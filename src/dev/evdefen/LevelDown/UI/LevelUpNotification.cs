/*
 * Shows a temporary on-screen prompt, with an audio cue, when the local player's LevelDownPlayer
 * state reports that a level-up is available, and removes it when that stops being true. Refresh
 * compares the current availability and level against static fields remembered from its previous
 * call, then calls Show. Show loads the prefab on first use and spawns one instance, which runs
 * Fade to remove itself after about three and a half seconds. OnDestroy and Clear reset the shared
 * reference so a later Show can spawn again, and Clear also forgets the remembered state.
 */
using System.Collections;
using dev.evdefen.LevelDown.Patches;
using LevelDown.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace dev.evdefen.LevelDown.UI;

public class LevelUpNotification : MonoBehaviour
{
    private static GameObject _prefab;
    private static LevelUpNotification _active;
    private static bool _wasAvailable;
    /// <summary>
    /// -1 means no level has been announced yet, so the first available level always counts as new.
    /// </summary>
    private static int _notifiedLevel = -1;
    /// <summary>
    /// Once set, Show stops trying to load the prefab, and nothing here resets it.
    /// </summary>
    private static bool _missingPrefab;

    // Shows or clears the prompt depending on whether CanLevelUp() currently returns true.
    //
    // The audio cue plays only when the state turns from unavailable to available OR the player's
    // level changed, not just because the prompt is currently visible. When CanLevelUp() returns
    // false, the prompt clears quietly.
    public static void Refresh()
    {
        var player = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (player == null) return;
        var state = LevelDownPlayer.GetForPlayer(player);
        bool available = state.CanLevelUp();
        // Example: if it was available at level 3 on the previous call and is still at 3, this is
        // false; at level 4 it is true.
        bool leveledUp = available && !(_wasAvailable && _notifiedLevel == state.Level);
        if (leveledUp)
        {
            Show();
            AbilityAudio.Play(AbilityCue.LevelReady, Vector3.zero, 1.0f);
            _notifiedLevel = state.Level;
        }
        if (!available && _active != null)
        {
            Destroy(_active.gameObject);
            _active = null;
        }
        _wasAvailable = available;
    }

    public static void Show()
    {
        // Only one prompt exists at a time, so a repeat call while one is shown does nothing.
        if (_active != null || _missingPrefab) return;
        if (_prefab == null)
        {
            _prefab = Plugin.AssetBundle.LoadAsset<GameObject>("Assets/UI/LevelUpNotification.prefab");
            if (_prefab == null)
            {
                Plugin.Logger.LogError("Level-up notification prefab not found in the LevelDown bundle.");
                _missingPrefab = true;
                return;
            }
        }
        var spawned = Instantiate(_prefab);
        // Fade runs as a coroutine on this component, so it ends when the spawned object is
        // destroyed.
        _active = spawned.GetComponent<LevelUpNotification>() ?? spawned.AddComponent<LevelUpNotification>();
        _active.StartCoroutine(_active.Fade());
    }

    public static void Clear()
    {
        if (_active != null) Destroy(_active.gameObject);
        _active = null;
        _wasAvailable = false;
        _notifiedLevel = -1;
    }

    private IEnumerator Fade()
    {
        var document = GetComponent<UIDocument>();
        if (document == null)
        {
            Plugin.Logger.LogError("Level-up notification prefab is missing its UIDocument.");
            Destroy(gameObject);
            yield break;
        }
        // Sort below documents using the default order of 0.
        document.sortingOrder = -500;

        // Realtime waits keep this timing independent of Time.timeScale.
        yield return new WaitForSecondsRealtime(3f);

        var root = document != null ? document.rootVisualElement : null;
        if (root == null) { Destroy(gameObject); yield break; }

        // The half-second wait below matches this transition length, so the object is destroyed
        // once the hide transition has had time to play.
        root.style.transitionDuration = new StyleList<TimeValue>(new() { new(0.5f) });
        root.AddToClassList("hide");

        yield return new WaitForSecondsRealtime(0.5f);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        // The check keeps the reference intact if it already points at a newer instance.
        if (_active == this) _active = null;
    }
}
