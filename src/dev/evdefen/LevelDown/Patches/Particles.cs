/*
 * Keeps a fixed pool of cosmetic particle bursts and plays them at world positions on request. The
 * bursts are built by cloning particle systems the game has already loaded. Init creates one
 * persistent holder, and its Update rebuilds the pool whenever StartOfRound.Instance changes,
 * finding source systems by hierarchy path and through item prefabs. Each effect owns four slots
 * at index effect * 4 + copy across four parallel arrays. Play takes the first free slot, bursts
 * it and reserves it for 1.4 unscaled seconds, and Update later stops and hides slots whose
 * reservation has passed. An effect with a missing or unsuitable source keeps null slots and never
 * plays.
 */
using System.Linq;
using UnityEngine;

namespace dev.evdefen.LevelDown.Patches
{
    public class Particles : MonoBehaviour
    {
        /// <summary>
        /// Copies per effect. PrepareEffect also uses this as the most particle systems one source
        /// hierarchy may contain.
        /// </summary>
        private const int CopiesPerEffect = 4;
        private const int EffectCount = 7;
        /// <summary>
        /// Seconds a slot stays reserved after Play. This is longer than the 1.2 s lifetime cap set
        /// in PrepareEffect, so particles have finished before the slot is hidden.
        /// </summary>
        private const float SlotLifetime = 1.4f;
        /// <summary>
        /// All slot arrays share one index, effect * CopiesPerEffect + copy; for example, effect 5,
        /// copy 2 is slot 22. _availableAt holds the unscaled time from which a slot may be taken
        /// again.
        /// </summary>
        private readonly ParticleSystem[] _pool = new ParticleSystem[EffectCount * CopiesPerEffect];
        private readonly ParticleSystem[][] _systems = new ParticleSystem[EffectCount * CopiesPerEffect][];
        private readonly GameObject[] _roots = new GameObject[EffectCount * CopiesPerEffect];
        private readonly float[] _availableAt = new float[EffectCount * CopiesPerEffect];
        /// <summary>
        /// Update compares the current round against this, so Prepare runs once per StartOfRound
        /// instance.
        /// </summary>
        private StartOfRound _preparedFor;
        private static Particles _instance;
        /// <summary>
        /// Later calls return early, so only one holder exists. DontDestroyOnLoad keeps it, and the
        /// clones parented under it, across scene loads.
        /// </summary>
        public static void Init()
        {
            if (_instance != null) return;
            var holder = new GameObject("LevelDown native cosmetic particles");
            DontDestroyOnLoad(holder);
            _instance = holder.AddComponent<Particles>();
        }
        private void Prepare(StartOfRound round)
        {
            // Every slot is destroyed and cleared before rebuilding, so an effect that now fails
            // validation is left with null slots.
            for (var index = 0; index < _roots.Length; index++)
            {
                if (_roots[index] != null) Destroy(_roots[index]);
                _roots[index] = null; _pool[index] = null; _systems[index] = null; _availableAt[index] = 0f;
            }
            _preparedFor = round;
            // FindObjectsOfTypeAll also returns inactive objects and loaded prefab assets, so Find
            // can match systems inside them.
            var particles = Resources.FindObjectsOfTypeAll<ParticleSystem>();
            // The knife and gift sources come from the first item prefab in the round's list that
            // carries that component. If none does, the source stays null and PrepareEffect
            // disables the effect.
            var knife = round.allItemsList.itemsList.Where(item => item != null && item.spawnPrefab != null).Select(item => item.spawnPrefab.GetComponent<KnifeItem>()).FirstOrDefault(item => item != null);
            var gift = round.allItemsList.itemsList.Where(item => item != null && item.spawnPrefab != null).Select(item => item.spawnPrefab.GetComponent<GiftBoxItem>()).FirstOrDefault(item => item != null);
            var steam = Resources.FindObjectsOfTypeAll<SteamValveHazard>().FirstOrDefault();

            // These effect numbers must match the ones the Play methods pass; effect 3 gets no
            // slots here. Endure has two sources, and each of its copies clones both.
            PrepareEffect(0, "CritDamage", false, knife != null ? knife.bloodParticle : null);
            PrepareEffect(1, "CritEndure", false, Find(particles, "Environment/HangarShip/AnimatedShipDoor/SparkParticle (2)"), steam != null ? steam.valveSteamParticle : null);
            PrepareEffect(2, "CritGift", false, gift != null ? gift.PoofParticle : null);
            PrepareEffect(4, "Landing", false, Find(particles, "JetpackItem/AnimContainer/BackPartMesh/FlameEffects/SmokeTrail"));
            PrepareEffect(5, "Devour", true, Find(particles, "Flowerman/FlowermanModel/AnimContainer/PoofParticle"));
            PrepareEffect(6, "Revive", false, Find(particles, "Environment/HangarShip/ShipModels2b/ChargeStation/ZapParticle"));
        }
        /// <summary>
        /// Every source is validated before anything is built, so a single bad source logs a
        /// warning and disables the whole effect.
        /// </summary>
        private void PrepareEffect(int effect, string name, bool converge, params ParticleSystem[] sources)
        {
            foreach (var source in sources)
            {
                if (source == null) { WarnUnavailable(name, "the selected native particle source is not loaded"); return; }
                var loadedParticleSystems = source.GetComponentsInChildren<ParticleSystem>(true);
                // A source is rejected if its hierarchy holds more than four systems, or if any
                // system lacks a renderer, material or shader, or uses a shader the platform does
                // not support.
                if (loadedParticleSystems.Length > CopiesPerEffect || loadedParticleSystems.Any(particle => { var renderer = particle.GetComponent<ParticleSystemRenderer>(); return renderer == null || renderer.sharedMaterial == null || renderer.sharedMaterial.shader == null || !renderer.sharedMaterial.shader.isSupported; })) { WarnUnavailable(name, "the native source exceeds the budget or has no supported particle material"); return; }
            }
            for (var copy = 0; copy < CopiesPerEffect; copy++)
            {
                var index = effect * CopiesPerEffect + copy;
                var root = new GameObject(name);
                root.transform.SetParent(transform, false);
                root.SetActive(false);
                _roots[index] = root;
                foreach (var source in sources)
                {
                    var clone = Instantiate(source.gameObject, root.transform, false);
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    // Landing clones are scaled to 0.45, Revive to 0.5 and all others to 0.65. The
                    // Hierarchy scaling mode set below lets this scale shrink the particles.
                    clone.transform.localScale = Vector3.one * (effect == 4 ? 0.45f : effect == 6 ? .5f : .65f);
                    // Scripts are destroyed first, then every remaining component except
                    // Transform, ParticleSystem and ParticleSystemRenderer, so the clone only
                    // renders particles.
                    foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true)) if (behaviour != null) DestroyImmediate(behaviour);
                    foreach (var component in clone.GetComponentsInChildren<Component>(true)) if (component != null && !(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer)) DestroyImmediate(component);
                }
                var particles = root.GetComponentsInChildren<ParticleSystem>(true);
                foreach (var particle in particles)
                {
                    var main = particle.main;
                    main.playOnAwake = false; main.loop = false; main.stopAction = ParticleSystemStopAction.None;
                    // Lifetime and speed become constants taken from each curve's maximum, then
                    // clamped; for example, a 3 s lifetime becomes 1.2 s and 0.05 s becomes 0.15
                    // s.
                    main.startDelay = 0f; main.startLifetime = Mathf.Clamp(main.startLifetime.constantMax, .15f, 1.2f);
                    main.startSpeed = Mathf.Clamp(main.startSpeed.constantMax, 0f, 2f);
                    // The cap of 24 equals the burst size in Play. World simulation keeps emitted
                    // particles where they spawned instead of following the root.
                    main.maxParticles = 24; main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    // These modules are switched off so that each burst contains only the
                    // particles that Play's Emit call creates.
                    var emission = particle.emission; emission.enabled = false;
                    var collision = particle.collision; collision.enabled = false;
                    var trigger = particle.trigger; trigger.enabled = false;
                    var lights = particle.lights; lights.enabled = false;
                    var subEmitters = particle.subEmitters; subEmitters.enabled = false;
                    // Revive overrides the clamped values with a fixed 0.65 s life, size 0.45 and
                    // white colour, and pins the texture sheet to its first frame.
                    if (effect == 6)
                    {
                        main.startLifetime = .65f; main.startSize = .45f; main.startColor = Color.white;
                        var textureSheet = particle.textureSheetAnimation;
                        textureSheet.enabled = true; textureSheet.frameOverTime = 0f; textureSheet.startFrame = 0f; textureSheet.cycleCount = 1;
                        var colorOverLifetime = particle.colorOverLifetime;
                        colorOverLifetime.enabled = true;
                        // Alpha stays at 0.55 until 60% of a particle's life, then fades to 0 at
                        // the end.
                        var gradient = new Gradient();
                        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                            new[] { new GradientAlphaKey(.55f, 0), new GradientAlphaKey(.55f, .6f), new GradientAlphaKey(0f, 1) });
                        colorOverLifetime.color = gradient;
                    }
                    // Only Devour converges. Its particles spawn on a circle of radius 0.5 and are
                    // pulled inward by a radial velocity of -0.6 while rising at 0.15; start speed
                    // is zeroed so only this module moves them.
                    if (converge)
                    {
                        var shape = particle.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Circle; shape.radius = .5f; shape.rotation = new Vector3(90f, 0f, 0f);
                        var velocity = particle.velocityOverLifetime; velocity.enabled = true; velocity.space = ParticleSystemSimulationSpace.World;
                        velocity.x = 0f; velocity.z = 0f; velocity.orbitalX = 0f; velocity.orbitalY = 0f; velocity.orbitalZ = 0f;
                        velocity.orbitalOffsetX = 0f; velocity.orbitalOffsetY = 0f; velocity.orbitalOffsetZ = 0f;
                        velocity.radial = -.6f; velocity.y = .15f; main.startSpeed = 0f;
                    }
                    particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                _systems[index] = particles;
                _pool[index] = particles[0];
            }
        }
        private static void WarnUnavailable(string name, string reason) => Plugin.Logger.LogWarning($"{name} VFX disabled: {reason}. No replacement visual; audio/gameplay are unaffected.");
        private static ParticleSystem Find(ParticleSystem[] particles, string path) => particles.FirstOrDefault(particle => PathOf(particle.transform) == path);
        /// <summary>
        /// Builds the path by prepending parent names up to the root: SparkParticle (2) under
        /// AnimatedShipDoor, HangarShip and Environment yields
        /// Environment/HangarShip/AnimatedShipDoor/SparkParticle (2).
        /// </summary>
        private static string PathOf(Transform current) { var result = current.name; while (current.parent != null) { current = current.parent; result = current.name + "/" + result; } return result; }
        /// <summary>
        /// These entry points do nothing before Init has created the instance. Landing raises its
        /// position by 0.1 units and Revive by 0.8.
        /// </summary>
        public static void PlayCritDamage(Vector3 position) { _instance?.Play(0, position); }
        public static void PlayCritEndure(Vector3 position) { _instance?.Play(1, position); }
        public static void PlayCritGift(Vector3 position) { _instance?.Play(2, position); }
        public static void PlayDevour(Vector3 position) { _instance?.Play(5, position); }
        public static void PlayThrow(Vector3 position) {}
        public static void PlayLanding(Vector3 position) { _instance?.Play(4, position + Vector3.up * 0.1f); }
        public static void PlayRevive(Vector3 position) { _instance?.Play(6, position + Vector3.up * .8f); }
        private void Play(int effect, Vector3 position)
        {
            // Only this effect's four slots are scanned. The first one that exists and is past its
            // unscaled reservation time is used; if all four are busy, the request is dropped.
            for (var copy = effect * CopiesPerEffect; copy < (effect + 1) * CopiesPerEffect; copy++)
            {
                if (_roots[copy] == null || _availableAt[copy] > Time.unscaledTime) continue;
                _roots[copy].transform.position = position; _roots[copy].SetActive(true);
                // Each system is cleared, played and given one burst: 6 particles for Revive and
                // 24 for the others.
                foreach (var particle in _systems[copy]) { particle.gameObject.SetActive(true); particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); particle.Play(false); particle.Emit(effect == 6 ? 6 : 24); }
                // For example, a burst at unscaled time 10.0 reserves the slot until 11.4, when
                // Update hides it and frees it.
                _availableAt[copy] = Time.unscaledTime + SlotLifetime;
                return;
            }
        }
        private void Update()
        {
            var round = StartOfRound.Instance;
            // The pool is rebuilt only once the new round's item list exists, because Prepare
            // reads it.
            if (round != null && round != _preparedFor && round.allItemsList != null) Prepare(round);
            for (var index = 0; index < _roots.Length; index++) if (_roots[index] != null && _roots[index].activeSelf && _availableAt[index] <= Time.unscaledTime) StopSlot(index);
        }
        /// <summary>
        /// Stopping a slot clears its particles, hides its root and frees it at once by resetting
        /// its time to 0.
        /// </summary>
        private void StopSlot(int index)
        {
            foreach (var particle in _systems[index]) particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            _roots[index].SetActive(false); _availableAt[index] = 0f;
        }
        /// <summary>
        /// Hides every built slot immediately, whatever reservation time remains. Does nothing
        /// before Init.
        /// </summary>
        public static void Clear()
        {
            if (_instance == null) return;
            for (var index = 0; index < _instance._roots.Length; index++) if (_instance._roots[index] != null) _instance.StopSlot(index);
        }
        /// <summary>
        /// Only the registered instance clears the static reference.
        /// </summary>
        private void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
