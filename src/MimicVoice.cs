/*
 * Plays the mimic's sounds on two sources: a voice source passed in by the caller, and a looping
 * growl source that this class adds itself. Initialize must run first; it sets up both sources and
 * picks the clips. After that, Roar plays when the reveal happens, and Animate runs every frame.
 * Animate fades the growl toward a volume chosen by the phase, plays one bite per attack
 * timestamp, and plays a footstep each time the travelled distance crosses a step boundary.
 */
using Unity.Netcode;
using UnityEngine;

namespace PresentMimic;

// Plays the mimic's roar, bite, footstep and growl sounds locally; the growl
// fades in and out with the chase phase.
internal sealed class MimicVoice : MonoBehaviour
{
    /// <summary>
    /// The growl is a separate looping source so its fade never cuts off one-shots on the voice
    /// source.
    /// </summary>
    private AudioSource voice, growl;
    private AudioClip roar, bite;
    /// <summary>
    /// The attackAt value whose bite has already played; each attack timestamp sounds its bite
    /// once.
    /// </summary>
    private double soundedBite;
    /// <summary>
    /// The step index from the previous frame, compared against the current one to detect a
    /// boundary crossing.
    /// </summary>
    private int previousStep;

    internal void Initialize(AudioSource source)
    {
        voice = source;
        growl = gameObject.AddComponent<AudioSource>();
        growl.spatialBlend = 1f;
        growl.minDistance = 2f;
        growl.maxDistance = 24f;
        growl.rolloffMode = AudioRolloffMode.Linear;
        growl.loop = true;
        growl.volume = 0f;
        voice.minDistance = 2f;
        voice.maxDistance = 27f;
        voice.dopplerLevel = growl.dopplerLevel = 0.15f;
        roar = MimicAssets.Reveal;
        bite = MimicAssets.Bite;
        growl.clip = MimicAssets.Growl;

        // Borrow the Crawler's roar/bite clips and creature-voice mixer group and
        // the Flowerman's anger-voice growl when those enemies are loaded.
        foreach (var enemy in Resources.FindObjectsOfTypeAll<EnemyType>())
        {
            if (enemy == null || enemy.enemyPrefab == null) continue;
            var crawler = enemy.enemyPrefab.GetComponent<CrawlerAI>();
            if (crawler != null)
            {
                // The first long roar clip is preferred, with the short roar as the fallback.
                if (crawler.longRoarSFX != null && crawler.longRoarSFX.Length > 0 && crawler.longRoarSFX[0] != null) roar = crawler.longRoarSFX[0];
                else if (crawler.shortRoar != null) roar = crawler.shortRoar;
                if (crawler.bitePlayerSFX != null) bite = crawler.bitePlayerSFX;
                if (crawler.creatureVoice != null) voice.outputAudioMixerGroup = crawler.creatureVoice.outputAudioMixerGroup;
            }
            var flower = enemy.enemyPrefab.GetComponent<FlowermanAI>();
            if (flower != null && flower.creatureAngerVoice != null && flower.creatureAngerVoice.clip != null)
            {
                growl.clip = flower.creatureAngerVoice.clip;
                growl.outputAudioMixerGroup = flower.creatureAngerVoice.outputAudioMixerGroup;
            }
        }
        // Pitches are set after the loop so they apply to whichever clips were chosen.
        growl.pitch = 0.78f;
        voice.pitch = 0.9f;
    }
    internal void Roar(double started)
    {
        // With no NetworkManager, now equals started, so the elapsed time is 0 and the roar plays.
        // A roar that arrives more than 2.5 s after the reveal started is skipped.
        double now = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : started;
        if (now - started < 2.5) voice.PlayOneShot(roar, 0.85f);
    }
    internal void Animate(int phase, double attackAt, double now, float distance, float speed)
    {
        // Growl targets: 0.46 while chasing in phase 2, 0.18 while an attack is pending in phase
        // 2, and silence in every other phase.
        float target = phase == 2 ? (attackAt > 0 ? .18f : .46f) : 0;
        // Volume moves at 0.85 per second, so fading from silence to 0.46 takes about 0.54 s.
        growl.volume = Mathf.MoveTowards(growl.volume, target, Time.deltaTime * .85f);
        // The 0.005 threshold keeps the growl from playing while it is inaudible and stops it once
        // it fades out.
        if (growl.volume > .005f && !growl.isPlaying) growl.Play();
        if (growl.volume <= .005f && growl.isPlaying) growl.Stop();

        // The bite sounds once per new attackAt, and only after BiteContact seconds have passed
        // since the attack. Phase 4 suppresses it.
        if (phase != 4 && attackAt > soundedBite && now - attackAt >= MimicRules.BiteContact)
        { soundedBite = attackAt; voice.PlayOneShot(bite, .9f); }
        // Steps are 0.95 m long. For example, a distance of 2.0 gives step 2, and the next
        // footstep plays at 2.85 m.
        int step = Mathf.FloorToInt(distance / .95f);
        if (step != previousStep && speed > .3f && phase == 2 && attackAt <= 0)
            voice.PlayOneShot(MimicAssets.Footstep, Mathf.Lerp(.16f, .36f, Mathf.Clamp01(speed / 8f)));
        // This updates even when no step plays, so boundaries crossed while slow or attacking
        // never trigger a delayed footstep.
        previousStep = step;
    }
}
