/*
 * Plays random Geiger clicks while the local player carries the detector, with faster clicks in
 * higher aerosol zones. Update reads the zone at the player's position, picks a rate and schedules
 * the next click after a random exponential gap. Click builds one shared noise clip on first use.
 */
using Unity.Netcode;
using UnityEngine;
namespace Submersion
{
    /// Independent geiger sound while carrying the detector in RF.
    public sealed class AerosolDetector : MonoBehaviour
    {
        public const string ItemId = "detecteur";
        // Clicks per second for green/blue/orange/red lab zones.
        static readonly float[] Rates = { .6f, 2.5f, 9, 22 };
        AudioSource source;
        float next;
        static AudioClip click;
        void Start()
        {
            source = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 plays the clicks in 2D, with no distance falloff.
            source.spatialBlend = 0;
            source.volume = .5f;
            source.playOnAwake = false;
            ChannelVolume.Attach(source, Channel.Effects);
        }

        void Update()
        {
            var net = ChapterNet.Instance;
            var local = NetworkManager.Singleton != null ?
                NetworkManager.Singleton.LocalClient?.PlayerObject :
                null;
            if (net == null || local == null ||
                !local.TryGetComponent<NetworkPlayer>(out var player) ||
                !player.Carries(ItemId))
                return;
            int zone = net.AerosolAt(player.transform.position);
            // Zones outside 0 to 3 clamp to the nearest rate.
            float rate = Rates[Mathf.Clamp(zone, 0,
                Rates.Length - 1)];

            if (Time.time < next)
                return;

            // Exponential gaps average about 1/rate, and scaling by 0.999 keeps the logarithm
            // finite. A random value of 0.5 at rate 2.5 gives a gap of about 0.28 s.
            next = Time.time + -Mathf.Log(1 - Random.value *
                .999f) / rate;
            source.pitch = Random.Range(.9f, 1.15f);
            source.PlayOneShot(Click(),
                Random.Range(.6f, 1));

        }

        static AudioClip Click()
        {
            if (click != null)
                return click;

            // 260 samples at 44100 Hz make about 6 ms of noise, decaying by a factor of e every 38
            // samples. The fixed seed makes every build of the clip identical.
            float[] data = new float[260];
            System.Random random = new(7);
            for (int i = 0; i < data.Length; i++)
            {
                float envelope = Mathf.Exp(-i / 38f);
                data[i] =
                    (float)(random.NextDouble() * 2 - 1) *
                    envelope * .9f;
            }
            click = AudioClip.Create("Clic du détecteur",
                data.Length, 1, 44100, false);
            click.SetData(data, 0);
            return click;
        }
    }
}
