/*
 * Computes 2D cellular noise in which each integer grid cell holds one hashed point. Evaluate
 * returns the squared distance to the nearest such point among the 3x3 cells around the input.
 */
using System;

namespace Welremex.Noise
{
    public static class WorleyNoise
    {
        static int Seed = 1532523;
        /// <summary>
        /// Hashes a cell's coordinates into two 16-bit values scaled to 0..1, giving a fixed point
        /// offset inside that cell.
        /// </summary>
        static void GetPseudoRandomPosition(int x, int y, out float pX, out float pY)
        {
            int r1 = x * Seed + y * 0b1111100001111 + 983;
            int r2 = x * 0b1010000001 + y * Seed + 0b10001001;
            r1 = ((r1 >> 16) ^ r1) * 73244475;
            r2 = ((r2 >> 16) ^ r2) * 73244475;
            r1 = (r1 >> 16) ^ r1;
            r2 = (r2 >> 16) ^ r2;
            //converted to float
            pX = (r1 & 0b1111111111111111) * (1 / 65535f);
            pY = (r2 & 0b1111111111111111) * (1 / 65535f);
        }
        public static float Evaluate(float x, float y)
        {
            // Every candidate lies at most 2 away per axis, so its squared distance is at most 8
            // and this start value is always replaced.
            float minDist = 10;

            // Floor rather than a cast, so negative inputs land in the correct cell: x = -0.5
            // gives cell -1 with remainder 0.5.
            int centerX = (int)System.Math.Floor(x);
            int centerY = (int)System.Math.Floor(y);

            float remainderX = x - centerX;
            float remainderY = y - centerY;

            for (int yit = -1; yit <= 1; yit++)
            {
                for (int xit = -1; xit <= 1; xit++)
                {
                    GetPseudoRandomPosition(centerX + xit, centerY + yit, out float r1, out float r2);
                    r1 += xit - remainderX;
                    r2 += yit - remainderY;
                    float sqrLen = r1 * r1 + r2 * r2;
                    if (sqrLen < minDist)
                    {
                        minDist = sqrLen;
                    }
                }
            }

            return minDist;
        }
    }
}
