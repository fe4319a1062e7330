/*
 * Adds hit feedback to two kinds of enemy. A Harmony postfix on the enemy-hurt RPC checks whether
 * the damaged enemy carries one of two types resolved by name. If it does, the postfix attaches or
 * reuses a per-enemy MonoBehaviour that plays a sound, emits sparks, tints materials red and
 * twitches a visual transform. Init must run first, because it binds the config, resolves the
 * types and reflected fields, and installs the patch. The sound comes from the enemy's own sound
 * data, a loaded clip found by name, or a synthesized clip built once and cached statically. The
 * flash and the flinch are coroutines that keep their original values so they can be restored when
 * restarted or disabled.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ModpackFixes
{
    /// <summary>
    /// Static state is shared by every enemy that gets the effect. Fields stay null until Init
    /// runs, and each reader guards against that.
    /// </summary>
    internal static class AnimatronicHurtModule
    {
        /// <summary>
        /// When Init has not bound these, `_enableFreddy?.Value == true` evaluates false, so the
        /// feature stays off, while the tuning reads fall back to the literal defaults at their use
        /// sites.
        /// </summary>
        private static ConfigEntry<bool> _enableFreddy;
        private static ConfigEntry<bool> _enableMimic;
        private static ConfigEntry<float> _hurtSoundVolume;
        private static ConfigEntry<float> _flashDuration;
        private static ConfigEntry<float> _flinchIntensity;

        /// <summary>
        /// Types and fields are resolved by name through reflection. Any of them may stay null when
        /// the matching enemy code is not loaded, which only switches off that branch.
        /// </summary>
        private static Type _freddyType;
        private static Type _mimicType;
        private static FieldInfo _freddyAnimatorField;
        private static FieldInfo _freddySfxHurtField;
        private static FieldInfo _freddySparkParticlesField;
        /// <summary>
        /// `_searchedFreddyClip` marks that the asset scan has run. A scan that found nothing is
        /// not repeated, and the cached null is returned instead.
        /// </summary>
        private static AudioClip _freddyClipCached;
        private static bool _searchedFreddyClip;
        /// <summary>
        /// The synthesized clip is built on first need and then reused by every effect instance.
        /// </summary>
        private static AudioClip _proceduralMetallicHurtClip;

        /// <summary>
        /// Property IDs are hashed once. The flash skips materials that lack all three properties.
        /// </summary>
        private static readonly int ColorOverlayId = Shader.PropertyToID("_ColorOverlay");
        private static readonly int ColorOverlayAmountId = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Binds all config before patching, because the postfix reads these entries on the first
        /// hurt. The type lookups must also finish before any hit arrives.
        /// </summary>
        internal static void Init(ConfigFile config, Harmony harmony)
        {
            _enableFreddy = config.Bind(
                "AnimatronicHurtFeedback",
                "EnableFreddyHurtFeedback",
                true,
                "Ensure Freddy animatronic plays a hurt sound, red hit-flash, recoil twitch, and sparks when damaged.");

            _enableMimic = config.Bind(
                "AnimatronicHurtFeedback",
                "EnableMimicHurtFeedback",
                true,
                "Add a metallic endoskeleton hurt sound, red hit-flash, recoil twitch, and sparks to EnemyMimic when damaged.");

            // The range limits the stored value to 0–2, and PlayHurtSound clamps to the same range
            // again, so the fallback default is bounded too.
            _hurtSoundVolume = config.Bind(
                "AnimatronicHurtFeedback",
                "HurtSoundVolume",
                0.85f,
                new ConfigDescription("Playback volume for animatronic hurt SFX.", new AcceptableValueRange<float>(0f, 2f)));

            _flashDuration = config.Bind(
                "AnimatronicHurtFeedback",
                "FlashDuration",
                0.16f,
                new ConfigDescription("Duration (seconds) of the red hit-flash on Freddy and Mimic.", new AcceptableValueRange<float>(0f, 0.5f)));

            _flinchIntensity = config.Bind(
                "AnimatronicHurtFeedback",
                "FlinchIntensity",
                1f,
                new ConfigDescription("Physical recoil/twitch flinch strength on hit (0 = disabled).", new AcceptableValueRange<float>(0f, 2f)));

            // If this lookup fails, the three reflected fields stay null, and PlayHurtSound and
            // EmitSparks take their generic paths.
            _freddyType = AccessTools.TypeByName("FreddyEnemy.AI.EnemyFreddy");
            if (_freddyType != null)
            {
                // `animator` is read from the enemy object. `sfxHurt` and `sparkParticles` are
                // then read from whatever that field holds, so both lookups depend on this one.
                _freddyAnimatorField = AccessTools.Field(_freddyType, "animator");
                Type animType = AccessTools.TypeByName("FreddyEnemy.AI.EnemyFreddyAnim");
                if (animType != null)
                {
                    _freddySfxHurtField = AccessTools.Field(animType, "sfxHurt");
                    _freddySparkParticlesField = AccessTools.Field(animType, "sparkParticles");
                }
            }

            _mimicType = AccessTools.TypeByName("EnemyMimic");

            // The exact overload (int, Vector3, PhotonMessageInfo) is requested, so an overload
            // with a different signature is not matched and only the warning below is logged.
            MethodInfo hurtRpc = AccessTools.Method(typeof(EnemyHealth), "HurtRPC", new[] { typeof(int), typeof(Vector3), typeof(PhotonMessageInfo) });
            if (hurtRpc != null)
            {
                harmony.Patch(
                    hurtRpc,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(AnimatronicHurtModule), nameof(EnemyHurtRpcPostfix))));
                Plugin.Log?.LogInfo($"AnimatronicHurtModule: patched EnemyHealth.HurtRPC (Freddy={_freddyType != null}, Mimic={_mimicType != null}).");
            }
            else
            {
                Plugin.Log?.LogWarning("AnimatronicHurtModule: could not resolve EnemyHealth.HurtRPC.");
            }
        }

        /// <summary>
        /// Harmony injects arguments by matching parameter names. `_hurtDirection` therefore has to
        /// keep the name of the patched method's Vector3 parameter.
        /// </summary>
        private static void EnemyHurtRpcPostfix(EnemyHealth __instance, Vector3 _hurtDirection)
        {
            if (__instance == null)
            {
                return;
            }

            // Searches the health object first, then its parents, then its children, and takes the
            // first hit.
            Component freddyComponent =
                _enableFreddy?.Value == true && _freddyType != null
                    ? __instance.GetComponent(_freddyType)
                      ?? __instance.GetComponentInParent(_freddyType)
                      ?? __instance.GetComponentInChildren(_freddyType)
                    : null;

            // Mimic is looked up only when no Freddy component was found, so an object carrying
            // both is treated as Freddy.
            Component mimicComponent =
                freddyComponent == null && _enableMimic?.Value == true && _mimicType != null
                    ? __instance.GetComponent(_mimicType)
                      ?? __instance.GetComponentInParent(_mimicType)
                      ?? __instance.GetComponentInChildren(_mimicType)
                    : null;

            // Every other enemy leaves here without any component being added.
            if (freddyComponent == null && mimicComponent == null)
            {
                return;
            }

            // There is one effect per EnemyHealth object. IsFreddy and FreddyController are set
            // only when the effect is created, and later hits reuse those values.
            AnimatronicHurtEffect effect = __instance.GetComponent<AnimatronicHurtEffect>();
            if (effect == null)
            {
                effect = __instance.gameObject.AddComponent<AnimatronicHurtEffect>();
                effect.IsFreddy = freddyComponent != null;
                effect.FreddyController = freddyComponent;
            }

            // TriggerHurt applies its own throttle, so rapid repeat RPCs may do nothing.
            effect.TriggerHurt(_hurtDirection);
        }

        /// <summary>
        /// Scans every loaded AudioClip, not just those in the scene. The first clip whose name
        /// contains `freddy_hurt`, or equals `r_hurt_1`, wins, and the result is fixed for the rest
        /// of the session.
        /// </summary>
        private static AudioClip FindFreddyBundledHurtClip()
        {
            if (_searchedFreddyClip)
            {
                return _freddyClipCached;
            }

            _searchedFreddyClip = true;
            foreach (AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (clip == null)
                {
                    continue;
                }

                string name = clip.name ?? string.Empty;
                if (name.IndexOf("freddy_hurt", StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(name, "r_hurt_1", StringComparison.OrdinalIgnoreCase))
                {
                    _freddyClipCached = clip;
                    break;
                }
            }

            return _freddyClipCached;
        }

        /// <summary>
        /// Synthesizes a mono hit sound from three layers: a noise burst, three decaying sines, and
        /// a saturated low sweep. At 22050 Hz and 0.34 s, that gives RoundToInt(7497) = 7497
        /// samples.
        /// </summary>
        private static AudioClip GetProceduralMetallicHurtClip()
        {
            if (_proceduralMetallicHurtClip != null)
            {
                return _proceduralMetallicHurtClip;
            }

            const int sampleRate = 22050;
            const float duration = 0.34f;
            int sampleCount = Mathf.RoundToInt(sampleRate * duration);
            float[] data = new float[sampleCount];
            // A fixed seed makes the noise the same every time the clip is built.
            uint seed = 0x9E3779B9u;

            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;
                // A linear congruential step; `unchecked` lets the multiply wrap modulo 2^32
                // without throwing.
                seed = unchecked((seed * 1664525u) + 1013904223u);
                // The top 16 bits give 0–65535. Dividing by 32768 and subtracting 1 maps them to
                // roughly [-1, 1).
                float noise = ((seed >> 16) / 32768f) - 1f;

                // Sharp attack transient.
                float attack = Mathf.Exp(-t * 58f);
                // The burst fades fast: at t = 0.05 s, exp(-2.9) is about 0.055 of its start.
                float impact = noise * attack * 0.55f;

                // Short metallic partial ring (industrial hit, not orchestral bell).
                float ringEnv = Mathf.Exp(-t * 14f);
                float ring =
                    (Mathf.Sin(t * 1947.7875f) * 0.35f)
                    + (Mathf.Sin(t * 3688.2300f) * 0.28f)
                    + (Mathf.Sin(t * 6848.6724f) * 0.18f);
                // The ring decays more slowly than the burst. At t = 0.1 s its envelope is
                // exp(-1.4), about 0.25.
                ring *= ringEnv;

                // Low distorted thud under the hit.
                float thudEnv = Mathf.Exp(-t * 7.5f) * Mathf.Clamp01(t * 40f);
                // Pitch slides from 195 Hz down to 92 Hz across the clip's full 0.34 s.
                float thudFreq = Mathf.Lerp(195f, 92f, Mathf.Clamp01(t / 0.34f));
                // Multiplying the sine by 2.2 before Tanh pushes it into saturation, flattening
                // its peaks into a distorted tone.
                float thud = (float)Math.Tanh(Mathf.Sin(2f * Mathf.PI * thudFreq * t) * 2.2f) * 0.25f * thudEnv;

                // Layer peaks can add to 0.55 + 0.81 + 0.25 = 1.61, so the sum is clamped to
                // ±0.95.
                data[i] = Mathf.Clamp(impact + ring + thud, -0.95f, 0.95f);
            }

            // `stream: false` keeps the samples in memory, which lets SetData fill them directly.
            AudioClip clip = AudioClip.Create("Factor_MetallicAnimatronicHurt", sampleCount, 1, sampleRate, false);
            clip.SetData(data, 0);
            // DontSave keeps the clip out of scene saving and out of Unity's unused-asset
            // unloading, so the cached reference stays valid.
            clip.hideFlags = HideFlags.DontSave;
            _proceduralMetallicHurtClip = clip;
            return clip;
        }

        /// <summary>
        /// Lives on the enemy's health GameObject. Awake runs inside AddComponent, before the
        /// postfix sets IsFreddy and FreddyController, so nothing in Awake may depend on them.
        /// </summary>
        internal sealed class AnimatronicHurtEffect : MonoBehaviour
        {
            public bool IsFreddy;
            public Component FreddyController;

            private readonly List<Renderer> _renderers = new List<Renderer>();
            private Transform _visualTarget;
            private AudioSource _hurtSource;
            private ParticleSystem _fallbackSparks;
            /// <summary>
            /// Starting far in the past means the first hit is never throttled.
            /// </summary>
            private float _lastHurtTime = -99f;
            private Coroutine _flashRoutine;
            /// <summary>
            /// The running flash's material originals, kept here so a flash that is stopped early
            /// can still be restored.
            /// </summary>
            private readonly List<(Material mat, bool hadOverlay, Color origOverlay, bool hadOverlayAmt, float origOverlayAmt, bool hadEmission, Color origEmission, bool hadKeyword)> _flashSnapshots =
                new List<(Material, bool, Color, bool, float, bool, Color, bool)>();
            private Coroutine _flinchRoutine;
            /// <summary>
            /// Rest pose of the visual target. Each flinch offsets from it and returns to it.
            /// </summary>
            private Vector3 _baseLocalPos;
            private Quaternion _baseLocalRot;
            private bool _capturedBaseTransform;

            private void Awake()
            {
                // Renderers are gathered once, so renderers added later are never flashed. That
                // includes the fallback sparks' own renderer.
                CollectRenderers();
                EnsureAudioSource();
                FindVisualTarget();
            }

            private void CollectRenderers()
            {
                _renderers.Clear();
                // Includes inactive children but keeps only mesh and skinned-mesh renderers, so
                // particle and line renderers are never tinted.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                    {
                        _renderers.Add(renderer);
                    }
                }
            }

            private void FindVisualTarget()
            {
                // Prefers the transform of a child Animator. If there is none, it uses the first
                // child, and as a last resort the object itself.
                Animator animator = GetComponentInChildren<Animator>(true);
                if (animator != null && animator.transform != transform)
                {
                    _visualTarget = animator.transform;
                }
                else if (transform.childCount > 0)
                {
                    _visualTarget = transform.GetChild(0);
                }
                else
                {
                    _visualTarget = transform;
                }

                // One branch always assigns a transform, so the rest pose is captured here at
                // Awake time.
                if (_visualTarget != null)
                {
                    _baseLocalPos = _visualTarget.localPosition;
                    _baseLocalRot = _visualTarget.localRotation;
                    _capturedBaseTransform = true;
                }
            }

            private void EnsureAudioSource()
            {
                if (_hurtSource != null)
                {
                    return;
                }

                // Uses a child object rather than the enemy itself, so the source moves with the
                // enemy and is destroyed with it.
                GameObject audioObj = new GameObject("Factor_AnimatronicHurtAudio");
                audioObj.transform.SetParent(transform, false);

                _hurtSource = audioObj.AddComponent<AudioSource>();
                _hurtSource.playOnAwake = false;
                // Fully 3D sound. It stays at full level within 2 m and fades linearly to silence
                // at 30 m.
                _hurtSource.spatialBlend = 1f;
                _hurtSource.rolloffMode = AudioRolloffMode.Linear;
                _hurtSource.minDistance = 2f;
                _hurtSource.maxDistance = 30f;

                // Routes through the game's sound mixer group when it exists, so the game's volume
                // settings apply. Otherwise the source outputs directly.
                if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
                {
                    _hurtSource.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
                }
            }

            /// <summary>
            /// Built lazily, only when Freddy's own particle system is not used. It sits 1.15 units
            /// above the object's origin.
            /// </summary>
            private void EnsureFallbackSparks()
            {
                if (_fallbackSparks != null)
                {
                    return;
                }

                GameObject sparksObj = new GameObject("Factor_AnimatronicHurtSparks");
                sparksObj.transform.SetParent(transform, false);
                sparksObj.transform.localPosition = new Vector3(0f, 1.15f, 0f);

                ParticleSystem ps = sparksObj.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                main.loop = false;
                main.duration = 0.25f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.35f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(2.2f, 5.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.25f, 1f), new Color(1f, 0.45f, 0.1f, 1f));
                main.gravityModifier = 1.2f;
                // World simulation space lets emitted sparks stay where they spawned instead of
                // following a moving enemy.
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                ParticleSystem.EmissionModule emission = ps.emission;
                // Continuous emission is off, so particles appear only through explicit Emit
                // calls.
                emission.enabled = false;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.22f;

                ParticleSystemRenderer pr = sparksObj.GetComponent<ParticleSystemRenderer>();
                if (pr != null)
                {
                    // Tries two shader names in turn. If neither exists, the renderer keeps its
                    // default material.
                    Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
                    if (shader != null)
                    {
                        pr.material = new Material(shader);
                    }
                }

                _fallbackSparks = ps;
            }

            public void TriggerHurt(Vector3 hurtDirection)
            {
                // Unscaled time keeps the throttle working when timeScale changes. For hits at
                // 10.00 s and 10.04 s the second is dropped, and one at 10.07 s is accepted.
                float now = Time.unscaledTime;
                if (now - _lastHurtTime < 0.06f)
                {
                    return;
                }

                _lastHurtTime = now;

                PlayHurtSound();
                EmitSparks();

                float flash = _flashDuration?.Value ?? 0.16f;
                // Flashing is skipped for durations of 0.01 s or less, or when no renderers were
                // collected.
                if (flash > 0.01f && _renderers.Count > 0)
                {
                    if (_flashRoutine != null)
                    {
                        StopCoroutine(_flashRoutine);
                        // A stopped flash never reaches its restore, so the originals are put back
                        // before the new flash snapshots them.
                        RestoreFlashMaterials();
                    }

                    _flashRoutine = StartCoroutine(FlashRoutine(flash));
                }

                float flinch = _flinchIntensity?.Value ?? 1f;
                if (flinch > 0.01f && _visualTarget != null)
                {
                    // Stopping a flinch mid-way would leave the twitch pose in place, so the pose
                    // is reset before the new flinch starts from the rest position.
                    if (_flinchRoutine != null)
                    {
                        StopCoroutine(_flinchRoutine);
                        RestoreVisualTransform();
                    }

                    _flinchRoutine = StartCoroutine(FlinchRoutine(hurtDirection, flinch));
                }
            }

            /// <summary>
            /// Clip priority runs as follows. First comes the first non-null clip in Freddy's
            /// Sound. Next comes the clip found by name, which is also written back into that
            /// Sound. Last comes the synthesized clip, which is the only source for Mimic.
            /// </summary>
            private void PlayHurtSound()
            {
                EnsureAudioSource();

                if (_hurtSource == null)
                {
                    return;
                }

                AudioClip clip = null;

                if (IsFreddy && FreddyController != null && _freddyAnimatorField != null && _freddySfxHurtField != null)
                {
                    object anim = _freddyAnimatorField.GetValue(FreddyController);
                    if (anim != null)
                    {
                        Sound sfx = _freddySfxHurtField.GetValue(anim) as Sound;
                        if (sfx != null)
                        {
                            if (sfx.Sounds != null && sfx.Sounds.Length > 0)
                            {
                                foreach (AudioClip c in sfx.Sounds)
                                {
                                    if (c != null)
                                    {
                                        clip = c;
                                        break;
                                    }
                                }
                            }

                            if (clip == null)
                            {
                                clip = FindFreddyBundledHurtClip();
                                if (clip != null)
                                {
                                    sfx.Sounds = new[] { clip };
                                }
                            }

                            // Writes back into the game's Sound object, raising its own volume to
                            // 0.85 whenever it is below 0.5 and has clips.
                            if (sfx.Sounds != null && sfx.Sounds.Length > 0 && sfx.Volume < 0.5f)
                            {
                                sfx.Volume = 0.85f;
                            }
                        }
                    }
                }

                if (clip == null)
                {
                    clip = GetProceduralMetallicHurtClip();
                }

                // Pitch is randomized to 0.9–1.12 on each hit so repeated hits don't sound
                // identical.
                _hurtSource.pitch = UnityEngine.Random.Range(0.9f, 1.12f);
                float vol = Mathf.Clamp(_hurtSoundVolume?.Value ?? 0.85f, 0f, 2f);

                // PlayOneShot lets overlapping hurts layer on the single source instead of cutting
                // each other off.
                _hurtSource.PlayOneShot(clip, vol);
            }

            /// <summary>
            /// Uses Freddy's own spark system for 14 particles when it can be reached by
            /// reflection. Otherwise it emits 12 from the fallback system.
            /// </summary>
            private void EmitSparks()
            {
                if (IsFreddy && FreddyController != null && _freddyAnimatorField != null && _freddySparkParticlesField != null)
                {
                    object anim = _freddyAnimatorField.GetValue(FreddyController);
                    if (anim != null)
                    {
                        ParticleSystem sparks = _freddySparkParticlesField.GetValue(anim) as ParticleSystem;
                        if (sparks != null)
                        {
                            sparks.Emit(14);
                            return;
                        }
                    }
                }

                EnsureFallbackSparks();
                _fallbackSparks?.Emit(12);
            }

            /// <summary>
            /// The first pass snapshots originals and applies the fixed parts of the tint. The
            /// timed loop then fades the animated parts, and the restore puts every property back.
            /// </summary>
            private IEnumerator FlashRoutine(float duration)
            {
                HashSet<Material> processed = new HashSet<Material>();

                foreach (Renderer r in _renderers)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    // Renderer.materials returns per-renderer material instances, so the tint does
                    // not change shared assets. The HashSet stops a material from being
                    // snapshotted twice.
                    foreach (Material mat in r.materials)
                    {
                        if (mat == null || !processed.Add(mat))
                        {
                            continue;
                        }

                        bool hadOverlay = mat.HasProperty(ColorOverlayId);
                        bool hadOverlayAmt = mat.HasProperty(ColorOverlayAmountId);
                        bool hadEmission = mat.HasProperty(EmissionColorId);

                        // A material with none of the three properties is left untouched and is
                        // not recorded.
                        if (!hadOverlay && !hadOverlayAmt && !hadEmission)
                        {
                            continue;
                        }

                        Color origOverlay = hadOverlay ? mat.GetColor(ColorOverlayId) : Color.clear;
                        float origOverlayAmt = hadOverlayAmt ? mat.GetFloat(ColorOverlayAmountId) : 0f;
                        Color origEmission = hadEmission ? mat.GetColor(EmissionColorId) : Color.black;
                        bool keywordWasEnabled = mat.IsKeywordEnabled("_EMISSION");

                        // The overlay color is set once at full red. Only the overlay amount and
                        // emission fade in the loop.
                        if (hadOverlay)
                        {
                            mat.SetColor(ColorOverlayId, new Color(1f, 0.12f, 0.08f, 1f));
                        }

                        if (hadEmission)
                        {
                            // The keyword is enabled so the emission color shows. Restore disables
                            // it again only if it was off before.
                            mat.EnableKeyword("_EMISSION");
                        }

                        _flashSnapshots.Add((
                            mat,
                            hadOverlay,
                            origOverlay,
                            hadOverlayAmt,
                            origOverlayAmt,
                            hadEmission,
                            origEmission,
                            keywordWasEnabled));
                    }
                }

                float elapsed = 0f;
                while (elapsed < duration)
                {
                    // t runs from 1 down to 0. With a 0.16 s flash at elapsed 0.08 s, t = 0.5, so
                    // the overlay amount sits halfway between its original and 0.85.
                    float t = 1f - Mathf.Clamp01(elapsed / duration);
                    foreach ((Material mat, bool hadOverlay, Color _, bool hadOverlayAmt, float origOverlayAmt, bool hadEmission, Color origEmission, bool _) in _flashSnapshots)
                    {
                        if (mat == null)
                        {
                            continue;
                        }

                        if (hadOverlayAmt)
                        {
                            mat.SetFloat(ColorOverlayAmountId, Mathf.Lerp(origOverlayAmt, 0.85f, t));
                        }

                        if (hadEmission)
                        {
                            // The target's red channel of 1.4 is above 1, so the emission reads as
                            // an over-bright glow at the start.
                            mat.SetColor(EmissionColorId, Color.Lerp(origEmission, new Color(1.4f, 0.18f, 0.08f, 1f), t));
                        }
                    }

                    // The fade follows scaled time, so while timeScale is 0 it holds at its
                    // current level.
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                RestoreFlashMaterials();
                _flashRoutine = null;
            }

            private void RestoreFlashMaterials()
            {
                // The overlay color, overlay amount and emission color are each restored only if
                // the material had that property. The list is then cleared, so a second call with
                // no flash running does nothing.
                foreach ((Material mat, bool hadOverlay, Color origOverlay, bool hadOverlayAmt, float origOverlayAmt, bool hadEmission, Color origEmission, bool keywordWasEnabled) in _flashSnapshots)
                {
                    if (mat == null)
                    {
                        continue;
                    }

                    if (hadOverlay)
                    {
                        mat.SetColor(ColorOverlayId, origOverlay);
                    }

                    if (hadOverlayAmt)
                    {
                        mat.SetFloat(ColorOverlayAmountId, origOverlayAmt);
                    }

                    if (hadEmission)
                    {
                        mat.SetColor(EmissionColorId, origEmission);
                        if (!keywordWasEnabled)
                        {
                            mat.DisableKeyword("_EMISSION");
                        }
                    }
                }

                _flashSnapshots.Clear();
            }

            /// <summary>
            /// Turns the hit direction into a short kick and tilt of the visual target. After 0.22
            /// s of scaled time it snaps back to the rest pose.
            /// </summary>
            private IEnumerator FlinchRoutine(Vector3 hurtDirection, float intensity)
            {
                if (_visualTarget == null)
                {
                    yield break;
                }

                if (!_capturedBaseTransform)
                {
                    _baseLocalPos = _visualTarget.localPosition;
                    _baseLocalRot = _visualTarget.localRotation;
                    _capturedBaseTransform = true;
                }

                // The hit direction is taken into local space. A near-zero vector is replaced by
                // the enemy's backward direction, so such a hit kicks it backward.
                Vector3 localHit = transform.InverseTransformDirection(
                    hurtDirection.sqrMagnitude > 0.001f ? hurtDirection.normalized : -transform.forward);

                // Only the horizontal part of the hit moves the target, by at most 0.14 ×
                // intensity units.
                Vector3 kickOffset = new Vector3(localHit.x, 0f, localHit.z) * (0.14f * intensity);
                // The kick pitches by -14 × intensity degrees, with a random yaw of ±10 and a
                // random roll of ±12, each also scaled by intensity.
                Vector3 eulerKick = new Vector3(-14f * intensity, UnityEngine.Random.Range(-10f, 10f) * intensity, UnityEngine.Random.Range(-12f, 12f) * intensity);

                float duration = 0.22f;
                float elapsed = 0f;
                while (elapsed < duration && _visualTarget != null)
                {
                    float u = Mathf.Clamp01(elapsed / duration);
                    // The envelope is 0 at both ends and peaks near the middle. At u = 0.5 it is 1
                    // × (1 − 0.175) = 0.825.
                    float envelope = Mathf.Sin(u * Mathf.PI) * (1f - (u * 0.35f));
                    // Adds 2.5 oscillations of roll, up to 4 × intensity degrees, fading to
                    // nothing by the end.
                    float shake = Mathf.Sin(u * Mathf.PI * 5f) * (1f - u);

                    _visualTarget.localPosition = _baseLocalPos + (kickOffset * envelope);
                    _visualTarget.localRotation = _baseLocalRot * Quaternion.Euler(eulerKick * envelope + new Vector3(0f, 0f, shake * 4f * intensity));

                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Ending on the exact rest pose removes any leftover offset from the last frame.
                RestoreVisualTransform();
                _flinchRoutine = null;
            }

            private void RestoreVisualTransform()
            {
                // Does nothing until a rest pose has been captured, so an uncaptured default pose
                // is never applied.
                if (_visualTarget != null && _capturedBaseTransform)
                {
                    _visualTarget.localPosition = _baseLocalPos;
                    _visualTarget.localRotation = _baseLocalRot;
                }
            }

            /// <summary>
            /// Any twitch pose or flash color left in place when the component is disabled is reset
            /// here, and the routine handles are cleared.
            /// </summary>
            private void OnDisable()
            {
                RestoreVisualTransform();
                RestoreFlashMaterials();
                // With the handles cleared, the next TriggerHurt starts new routines without
                // stopping an old handle or restoring twice.
                _flashRoutine = null;
                _flinchRoutine = null;
            }
        }
    }
}
