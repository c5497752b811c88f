/*
 * Provides stateless bitmap filters used to prepare images for OCR: a fixed-threshold binarizer, a
 * median filter, a 4x upscale, an in-place grayscale conversion and a 5x5 sharpening kernel.
 * RemoveNoise and ToGrayScale change the bitmap passed in. MedianFilter, QuadrupleSize and Sharpen
 * return a new bitmap and leave their input untouched. All filters except Sharpen work one pixel
 * at a time through GetPixel and SetPixel.
 */
using HardwareAccess.Exceptions;
using System.Drawing;

namespace MelriNo.Services
{
    public class ImageManipulation
    {
        public static Bitmap RemoveNoise(Bitmap bmap)
        {
            for (int x = 0; x < bmap.Width; x++)
            {
                for (int y = 0; y < bmap.Height; y++)
                {
                    Color pixel = bmap.GetPixel(x, y);
                    // Only pixels with all three channels below 162 turn black, and only those
                    // with all three above 162 turn white. A mixed pixel such as (170, 150, 200),
                    // or one with a channel exactly 162, keeps its color.
                    if (pixel.R < 162 && pixel.G < 162 && pixel.B < 162)
                        bmap.SetPixel(x, y, Color.Black);
                    else if (pixel.R > 162 && pixel.G > 162 && pixel.B > 162)
                        bmap.SetPixel(x, y, Color.White);
                }
            }
            return bmap;
        }

        public static Bitmap MedianFilter(Bitmap bmp, int size)
        {
            var bmap = new Bitmap(bmp.Width, bmp.Height);
            var g = Graphics.FromImage(bmap);
            // The copy receives the output while every window is read from the untouched source,
            // so filtered pixels never feed later medians.
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
            g.Dispose();
            // offset is half the size rounded down. Size 3 gives a 3x3 window, and an even size 4
            // behaves like 5.
            int offset = (size / 2);
            for (int x = 0; x < bmap.Width; x++)
            {
                for (int y = 0; y < bmap.Height; y++)
                {
                    var rs = new List<int>();
                    var gs = new List<int>();
                    var bs = new List<int>();
                    // The window is clipped at the image edges, so a corner pixel with size 3
                    // collects only 4 samples.
                    for (int i = -offset; i <= offset; i++)
                    {
                        int calcX = x + i;
                        if (calcX >= 0 && calcX < bmap.Width)
                        {
                            for (int j = -offset; j <= offset; j++)
                            {
                                int calcY = y + j;
                                if (calcY >= 0 && calcY < bmap.Height)
                                {
                                    var px = bmp.GetPixel(calcX, calcY);
                                    rs.Add(px.R);
                                    gs.Add(px.G);
                                    bs.Add(px.B);
                                }
                            }
                        }
                    }
                    rs.Sort();
                    gs.Sort();
                    bs.Sort();

                    // Count / 2 picks the middle of an odd count and the upper of the two middles
                    // of an even count; of 4 sorted samples it takes the third.
                    var c = Color.FromArgb(rs[rs.Count / 2], gs[gs.Count / 2], bs[bs.Count / 2]);
                    bmap.SetPixel(x, y, c);
                }
            }

            return bmap;
        }

        public static Bitmap QuadrupleSize(Bitmap original)
        {
            // The Bitmap constructor resamples the original into a new bitmap four times wider and
            // taller.
            return new Bitmap(original, new Size(original.Width * 4, original.Height * 4));
        }

        public static void ToGrayScale(Bitmap Bmp)
        {
            int r;
            Color c;
            for (int y = 0; y < Bmp.Height; y++)
                for (int x = 0; x < Bmp.Width; x++)
                {
                    c = Bmp.GetPixel(x, y);
                    // Weighted sum of the channels: pure red (255, 0, 0) becomes round(76.245) =
                    // 76 in all three channels.
                    r = (int)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                    Bmp.SetPixel(x, y, Color.FromArgb(r, r, r));
                }
        }

        public static Bitmap Sharpen(Image image, double strength)
        {
            // Anything that is not a Bitmap, including null, yields null.
            if (image is Bitmap bitmap)
            {
                if (bitmap != null)
                {
                    var bmp = bitmap.Clone() as Bitmap;

                    int w = image.Width;
                    int h = image.Height;

                    // The weights sum to 16 (a centre of 16, eight 2s and sixteen -1s), so a flat
                    // region convolves to 16 times its value.
                    double[,] filter = new double[,]
                    {
                            { -1, -1, -1, -1, -1 },
                            { -1,  2,  2,  2, -1 },
                            { -1,  2, 16,  2, -1 } ,
                            { -1,  2,  2,  2, -1 },
                            { -1, -1, -1, -1, -1 }
                    };


                    // Output is factor times the convolution plus bias times the original. With
                    // strength 1, bias is 0 and factor is 1/16, so a flat area of value 100 stays
                    // 100 while edges are amplified.
                    double bias = 1.0 - strength;
                    double factor = strength / 16.0;

                    Color[,] result = new Color[image.Width, image.Height];

                    if (bmp != null)
                    {
                        // LockBits presents the clone as 24-bit rows in blue, green, red byte
                        // order whatever its own format. Rows may be padded, so offsets use Stride
                        // rather than 3 * w.
                        var bmData = bmp.LockBits(new Rectangle(0, 0, w, h),  System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                        var byteCount = bmData.Stride * h;
                        var pixels = new byte[byteCount];
                        System.Runtime.InteropServices.Marshal.Copy(bmData.Scan0, pixels, 0, byteCount);

                        // The loops skip a two-pixel frame so the 5x5 window stays inside the
                        // image. As a result, the modulo wrap in xx and yy never changes an index,
                        // and the frame keeps its original pixels.
                        for (int i = 2; i < w - 2; ++i)
                        {
                            for (int j = 2; j < h - 2; ++j)
                            {
                                double blue = 0.0, green = 0.0, red = 0.0;

                                for (int x = 0; x < 5; ++x)
                                {
                                    for (int y = 0; y < 5; ++y)
                                    {
                                        int xx = (i - 2 + x + w) % w;
                                        int yy = (j - 2 + y + h) % h;
                                        int idx = (yy * bmData.Stride) + (3 * xx);

                                        red += pixels[idx + 2] * filter[x, y];
                                        green += pixels[idx + 1] * filter[x, y];
                                        blue += pixels[idx] * filter[x, y];
                                    }

                                    int id = (j * bmData.Stride) + (3 * i);
                                    // Each channel is clamped to 0..255 before it becomes a color.
                                    var newRed = Math.Min(Math.Max((int)((factor * red) + (bias * pixels[id + 2])), 0), 255);
                                    var newGreen = Math.Min(Math.Max((int)((factor * green) + (bias * pixels[id + 1])), 0), 255);
                                    var newBlue = Math.Min(Math.Max((int)((factor * blue) + (bias * pixels[id])), 0), 255);                                    
                                    result[i, j] = Color.FromArgb(newRed, newGreen, newBlue);
                                }
                            }
                        }

                        // Results are buffered and written back only after all sums are done, so
                        // no window reads an already sharpened pixel.
                        for (int i = 2; i < w - 2; ++i)
                        {
                            for (int j = 2; j < h - 2; ++j)
                            {
                                int id = (j * bmData.Stride) + (3 * i);
                                pixels[id + 2] = result[i, j].R;
                                pixels[id + 1] = result[i, j].G;
                                pixels[id] = result[i, j].B;
                            }
                        }

                        // Copying the buffer back before UnlockBits is what stores the sharpened
                        // pixels in the clone.
                        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmData.Scan0, byteCount);

                        bmp.UnlockBits(bmData);
                    }

                    return bmp;
                }
            }

            return null;
        }
    }
}
