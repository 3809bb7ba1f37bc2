/*
 * Measures what fraction of wall-clock time elapses between StartTimer and EndTimer calls, and
 * draws that history as a scrolling bar chart into a texture. Update closes a sampling window once
 * the interval has passed. It stores the ratio in a ring buffer, restarts the stopwatch and
 * redraws.
 */
using System.Diagnostics;
using UnityEngine;

namespace WelremexDebug
{
	public class Graph
	{
		private readonly int width;
		private readonly int height;
		private readonly float[] samples;
		private readonly Color[] pixels;
		private readonly Stopwatch timer = new Stopwatch();
		/// <summary>
		/// Ring-buffer write slot, which also holds the oldest sample once the buffer has wrapped.
		/// </summary>
		private int nextSample;
		private long lastSampleTimestamp;

		public Texture2D Texture { get; private set; }

		public Graph(int width, int height)
		{
			this.width = width;
			this.height = height;
			samples = new float[width];
			pixels = new Color[width * height];
			Texture = new Texture2D(width, height);
			lastSampleTimestamp = Stopwatch.GetTimestamp();
			Redraw();
		}

		public void StartTimer()
		{
			timer.Start();
		}

		public void EndTimer()
		{
			timer.Stop();
		}

		public void Update(double intervalSeconds)
		{
			long now = Stopwatch.GetTimestamp();
			double elapsedSeconds = (now - lastSampleTimestamp) / (double)Stopwatch.Frequency;
			// Skips the sample until the interval has passed; the second test also guards against
			// a zero or negative duration as divisor.
			if (elapsedSeconds < intervalSeconds || elapsedSeconds <= 0.0)
			{
				return;
			}
			lastSampleTimestamp = now;
			// Example: 0.005 s of timed work in a 0.02 s window stores 0.25, which draws a bar a
			// quarter of the height.
			samples[nextSample] = (float)(timer.Elapsed.TotalSeconds / elapsedSeconds);
			nextSample = (nextSample + 1) % width;
			// Reset also stops the stopwatch, so a measurement still running is restarted. Its
			// time then carries into the next window.
			bool running = timer.IsRunning;
			timer.Reset();
			if (running)
			{
				timer.Start();
			}
			Redraw();
		}

		private void Redraw()
		{
			Color background = new Color(0f, 0f, 0f, 0.5f);
			Color bar = new Color(0.2f, 0.9f, 0.2f, 1f);
			for (int x = 0; x < width; x++)
			{
				// Reading from nextSample puts the oldest sample at the left and the newest at the
				// right.
				float sample = samples[(nextSample + x) % width];
				// Samples above 1 fill the whole column, and negative ones draw nothing.
				int barHeight = (int)(Mathf.Clamp01(sample) * height);
				for (int y = 0; y < height; y++)
				{
					// Unity's SetPixels array starts at the bottom row, so bars grow upward from y
					// = 0.
					pixels[y * width + x] = y < barHeight ? bar : background;
				}
			}
			Texture.SetPixels(pixels);
			Texture.Apply();
		}
	}
}
