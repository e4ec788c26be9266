/*
 * Shows image and point counts on demand, plus a frame-rate readout refreshed every updateInterval
 * seconds of unscaled time. The readout can also show a running average over all intervals so far.
 */
using UnityEngine;
using TMPro;

public class StatsBehaviour : MonoBehaviour
{
        public TMP_Text imagesCount;
        public TMP_Text pointsCount;
        public TMP_Text FPSCount;
        [Header("Paramètres")]
        [SerializeField] private float updateInterval = 0.5f;
        [SerializeField] private bool showAverage = true;

        private float accum; 
        private int frames; 
        private float timeleft; 
        private float currentFPS; 
        private float averageFPS;
        private int intervalCount;

        void Start()
        {
            timeleft = updateInterval;
        }

        void Update()
        {
            float currentFrameFPS = 1f / Time.unscaledDeltaTime;
            accum += currentFrameFPS;
            ++frames;
            timeleft -= Time.unscaledDeltaTime;
            if (timeleft <= 0f)
            {
                // currentFPS is the mean of the per-frame rates, not frames over elapsed time: 30
                // frames at 60 fps each give 60.
                currentFPS = accum / frames;
                accum = 0f; 
                frames = 0; 
                timeleft = updateInterval;

                if (showAverage)
                {
                    // A running mean over intervals: an average of 50 over 2 intervals and a new
                    // 62 give (100 + 62) / 3 = 54.
                    averageFPS = ((averageFPS * intervalCount) + currentFPS) / (intervalCount + 1);
                    intervalCount++;
                    FPSCount.text = string.Format("FPS: {0:F1}\nAvg: {1:F1}", currentFPS, averageFPS);
                }
                else
                {
                    FPSCount.text = string.Format("FPS: {0}", (int)currentFPS);
                }
            }
        }

        public float GetCurrentFPS() { return currentFPS; }
        public float GetAverageFPS() { return averageFPS; }

    public void RefreshStats(int imgCount, int ptsCount)
    {
        // Sets full scale so the panel shows even if it had been shrunk to zero.
        transform.localScale = Vector3.one;
        imagesCount.text = imgCount.ToString() + " images";
        pointsCount.text = ptsCount.ToString() + " points";
    }
}
