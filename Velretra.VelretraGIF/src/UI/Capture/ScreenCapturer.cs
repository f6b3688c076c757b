/*
 * Grabs a screen rectangle into a caller-supplied bitmap on a thread-pool task, optionally
 * painting the mouse cursor and a watermark on top. The bitmap's size, not the area's width and
 * height, sets how much is copied. The area's X and Y give the screen origin and also map the
 * cursor's screen position into bitmap coordinates. DrawCursor works through Win32: it copies the
 * current cursor icon and reads its mask bitmap. It then either rebuilds a stacked-mask cursor
 * from the two halves of that mask or draws the icon with DrawIcon, freeing the GDI handles it
 * created. DrawWatermark paints the watermark resource near the bottom-right corner.
 */
using System.Drawing;
using System.Threading.Tasks;
using Velretra.VelretraGIF.Model.Capture;
using System.Runtime.InteropServices;
using Velretra.VelretraGIF.Properties;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class ScreenCapturer : IScreenCapturer
    {
        /// <summary>
        /// The returned task completes once the bitmap is filled. The caller must not touch
        /// destBitmap until then, since the task draws into it on another thread.
        /// </summary>
        public Task CaptureScreenAsync(CaptureArea area, Bitmap destBitmap, bool drawCursor, bool drawWatermark)
        {
            return Task.Run(() =>
            {
                using (var graphics = Graphics.FromImage(destBitmap))
                {
                    // The copy always lands at the bitmap's top-left and covers destBitmap.Size
                    // pixels.
                    graphics.CopyFromScreen(new Point(area.X, area.Y), new Point(0, 0), destBitmap.Size);

                    if (drawCursor)
                    {
                        DrawCursor(graphics, area.X, area.Y);
                    }
                    if (drawWatermark)
                    {
                        DrawWatermark(graphics, destBitmap.Width, destBitmap.Height);
                    }
                }
            });
        }

        /// <summary>
        /// 画面にカーソルを書く
        /// </summary>
        /// <param name="g"></param>
        /// <returns></returns>
        private Graphics DrawCursor(Graphics g, int screenX, int screenY)
        {
            // Returns the same Graphics it was given; all drawing goes into g, offset by the area
            // origin screenX and screenY.
            NativeMethods.Cursorinfo ci = new NativeMethods.Cursorinfo();
            //アンマネージコード用に構造体のサイズを設定
            ci.cbSize = Marshal.SizeOf(typeof(NativeMethods.Cursorinfo));

            //カーソル情報の取得
            if (NativeMethods.GetCursorInfo(out ci))
            {
                //カーソルが表示状態であれば、描画を行う
                if (ci.flags == NativeMethods.CURSOR_SHOWING)
                {
                    //アイコンのコピーを作成
                    var hicon = NativeMethods.CopyIcon(ci.hCursor);

                    // CopyIcon gives the method its own icon handle, which DestroyIcon releases at
                    // the end whichever drawing path runs.
                    if (hicon != System.IntPtr.Zero)
                    {
                        // Both drawing paths place the image at the cursor position minus the area
                        // origin and the hotspot. A cursor at (500,300), an area at (400,200) and
                        // a hotspot of (5,5) give (95,95) in the bitmap.
                        NativeMethods.Iconinfo ii;
                        //アイコンのハンドルからアイコン情報を取得
                        if (NativeMethods.GetIconInfo(hicon, out ii))
                        {
                            using (Bitmap bmp = Image.FromHbitmap(ii.hbmMask))
                            {
                                // A height of twice the width marks the stacked-mask layout, and a
                                // 32x64 mask yields a 32x32 image in bmp1. Any other shape goes to
                                // DrawIcon below.
                                if (bmp.Height == bmp.Width * 2)
                                {
                                    //アイコンのマスクが32ピクセルの場合は、
                                    //カーソルの影が表示される

                                    //マスクから取得したビットマップは上半分がアイコン（大）本体で、
                                    //下半分がアイコン影の部分

                                    //上半分をアイコン（大）本体に設定
                                    using (Bitmap bmp1 = new Bitmap(bmp.Width, bmp.Width))
                                    {
                                        // The desktop window's DC serves only as the reference for
                                        // a compatible memory DC that holds the mask bitmap.
                                        using (Graphics g2 = Graphics.FromHwnd(NativeMethods.GetDesktopWindow()))
                                        {
                                            var dc2 = g2.GetHdc();
                                            var dc3 = NativeMethods.CreateCompatibleDC(dc2);
                                            var hBmpMask = bmp.GetHbitmap();
                                            // ret is the object previously selected into dc3.
                                            var ret = NativeMethods.SelectObject(dc3, hBmpMask);

                                            //上半分の描画
                                            using (Graphics g3 = Graphics.FromImage(bmp1))
                                            {
                                                // The first blit copies the lower half of the mask
                                                // into bmp1, and the second XORs the upper half onto
                                                // it, so bmp1 combines both halves. While this HDC
                                                // is held, g3 cannot be used for GDI+ drawing.
                                                var dc1 = g3.GetHdc();
                                                // SRCCOPY
                                                NativeMethods.BitBlt(dc1, 0, 0, bmp.Width, bmp.Width, dc3, 0, bmp.Width, 0x00CC0020);
                                                // SRCINVERT
                                                NativeMethods.BitBlt(dc1, 0, 0, bmp.Width, bmp.Width, dc3, 0, 0, 0x00660046);
                                                g3.ReleaseHdc(dc1);
                                            }
                                            NativeMethods.DeleteDC(NativeMethods.SelectObject(dc3, ret));
                                            NativeMethods.DeleteDC(dc3);
                                            // GetHbitmap creates a separate GDI bitmap that GDI+
                                            // does not own, so it is freed explicitly.
                                            NativeMethods.DeleteObject(hBmpMask);
                                            g2.ReleaseHdc(dc2);

                                            //上半分のビットマップを透過処理
                                            bmp1.MakeTransparent(System.Drawing.Color.White);

                                            //上半分のビットマップを背景に描画
                                            g.DrawImage(bmp1, new Point(ci.ptScreenPos.x - screenX - ii.xHotspot, ci.ptScreenPos.y - screenY - ii.yHotspot));
                                        }
                                    }
                                }
                                else
                                {
                                    //アイコンのマスクが32ピクセルでない場合
                                    //Graphicsのオブジェクトに変換
                                    var dc = g.GetHdc();
                                    //GraphicsにCursor情報の描画を行う
                                    NativeMethods.DrawIcon(dc, ci.ptScreenPos.x - screenX - ii.xHotspot, ci.ptScreenPos.y - screenY - ii.yHotspot, ci.hCursor);
                                    // The HDC must be released before g is used for GDI+ drawing
                                    // again, such as the watermark that follows.
                                    g.ReleaseHdc(dc);
                                }
                            }
                            //更理
                            NativeMethods.DeleteObject(ii.hbmColor);
                            // GetIconInfo hands both bitmaps to the caller, so they are deleted
                            // here on both paths; hbmColor is zero for monochrome cursors.
                            NativeMethods.DeleteObject(ii.hbmMask);
                        }
                        //アイコンの更理
                        NativeMethods.DestroyIcon(hicon);
                    }
                }
            }

            return g;
        }

        /// <summary>
        /// ウォーターマークを描く
        /// </summary>
        /// <param name="g"></param>
        /// <param name="areaWidth"></param>
        /// <param name="areaHeight"></param>
        /// <returns></returns>
        private Graphics DrawWatermark(Graphics g, int areaWidth, int areaHeight)
        {
            // Anchors the watermark 16 px in from the bottom-right corner: a 640x480 capture with
            // a 120x40 image draws at (504,424). A capture smaller than the image plus the margin
            // gives negative coordinates, and the image is clipped.
            var watermarkImage = Resources.Watermark;
            var watermarkWidth = watermarkImage.Width;
            var watermarkHeight = watermarkImage.Height;
            var margin = 16;

            var watermarkX = areaWidth - watermarkWidth - margin;
            var watermarkY = areaHeight - watermarkHeight - margin;
            var watermarkOrigRect = new Rectangle(0, 0, watermarkImage.Width, watermarkImage.Height);
            // Drawn at the image's own pixel size, with no scaling.
            g.DrawImage(watermarkImage, new Rectangle(watermarkX, watermarkY, watermarkWidth, watermarkHeight), watermarkOrigRect, GraphicsUnit.Pixel);
            watermarkImage.Dispose();

            return g;
        }
    }
}
