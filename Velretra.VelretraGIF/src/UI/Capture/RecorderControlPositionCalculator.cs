/*
 * Picks where to place a recorder control of a given size around a drag rectangle so that it lies
 * fully inside one monitor's working area. Calculate builds up to twelve candidate rectangles in a
 * fixed order: centered below, above, right and left, then outside spots aligned to one of the
 * rectangle's edges. It returns the first candidate that SomeScreenWorkingAreaContainRect accepts.
 * When none fits, it falls back to a spot inside the drag rectangle's bottom-right corner, moves
 * it up if it would run past the bottom of that screen's working area, and flags it with
 * InsideDragRegion. All values share the pixel space of System.Windows.Forms.Screen.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Velretra.VelretraGIF.UI.Capture
{
    public class RecorderControlPositionCalculator
    {
        public class CalculateResult
        {
            public System.Drawing.Rectangle Rect { get; set; }
            /// <summary>
            /// True only for the fallback rectangle that overlaps the drag area; every earlier
            /// candidate leaves it false.
            /// </summary>
            public bool InsideDragRegion { get; set; }
        }

        /// <summary>
        /// margin is the gap kept between the drag rectangle and the control. Example with dragRect
        /// at (100,100) sized 400x300, a 200x50 control and margin 16: pos1 is the bottom-center
        /// point (300,400), and controlRect1 starts at (200,416), centered 16 px under the
        /// rectangle.
        /// </summary>
        public CalculateResult Calculate(System.Drawing.Rectangle dragRect, System.Drawing.Size controlSize, int margin = 0)
        {
            // 下
            var pos1 = dragRect.Location + new System.Drawing.Size(dragRect.Width / 2, dragRect.Height);
            var controlRect1 = new System.Drawing.Rectangle(pos1 + new System.Drawing.Size(-controlSize.Width / 2, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect1))
                return new CalculateResult { Rect = controlRect1 };

            // 上
            var pos2 = dragRect.Location + new System.Drawing.Size(dragRect.Width / 2, 0);
            // Centered above: the top edge sits controlSize.Height plus margin above the
            // rectangle's top, which is (200,34) in the example.
            var controlRect2 = new System.Drawing.Rectangle(pos2 + new System.Drawing.Size(-controlSize.Width / 2, -controlSize.Height - margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect2))
                return new CalculateResult { Rect = controlRect2 };

            // 右
            var pos3 = dragRect.Location + dragRect.Size + new System.Drawing.Size(0, -dragRect.Height / 2);
            // Centered on the right side: pos3 is the middle of the right edge, (500,250), so the
            // control starts at (516,225).
            var controlRect3 = new System.Drawing.Rectangle(pos3 + new System.Drawing.Size(margin, -controlSize.Height / 2), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect3))
                return new CalculateResult { Rect = controlRect3 };

            // 左
            var pos4 = dragRect.Location + new System.Drawing.Size(0, dragRect.Height / 2);
            // Centered on the left: the example gives (100-200-16, 250-25) = (-116,225), which
            // fails on a monitor whose working area starts at x 0.
            var controlRect4 = new System.Drawing.Rectangle(pos4 + new System.Drawing.Size(-controlSize.Width - margin, -controlSize.Height / 2), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect4))
                return new CalculateResult { Rect = controlRect4 };

            // 右下外側
            var pos5 = dragRect.Location + dragRect.Size;
            // Below, with the control's right edge aligned to the rectangle's right edge. pos5 is
            // the bottom-right corner and is reused by later candidates.
            var controlRect5 = new System.Drawing.Rectangle(pos5 + new System.Drawing.Size(-controlSize.Width, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect5))
                return new CalculateResult { Rect = controlRect5 };

            // 左下外側
            var pos6 = dragRect.Location + new System.Drawing.Size(0, dragRect.Height);
            // Below, with left edges aligned; pos6 is the bottom-left corner.
            var controlRect6 = new System.Drawing.Rectangle(pos6 + new System.Drawing.Size(0, margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect6))
                return new CalculateResult { Rect = controlRect6 };

            // 右上外側
            var pos7 = dragRect.Location + new System.Drawing.Size(dragRect.Width, 0);
            // Above, with right edges aligned; pos7 is the top-right corner.
            var controlRect7 = new System.Drawing.Rectangle(pos7 + new System.Drawing.Size(-controlSize.Width, -controlSize.Height - margin), controlSize);
            if (SomeScreenWorkingAreaContainRect(controlRect7))
                return new CalculateResult { Rect = controlRect7 };

            // 左上外側
            var controlRect8 = new System.Drawing.Rectangle(dragRect.Location + new System.Drawing.Size(0, -controlSize.Height - margin), controlSize);
            // Above, with left edges aligned at the rectangle's top-left corner.
            if (SomeScreenWorkingAreaContainRect(controlRect8))
                return new CalculateResult { Rect = controlRect8 };

            // 右下内側
            var controlRect9 = new System.Drawing.Rectangle(pos5 + new System.Drawing.Size(margin, -controlSize.Height), controlSize);
            // Outside to the right, with bottom edges aligned; the example gives (516,350).
            if (SomeScreenWorkingAreaContainRect(controlRect9))
                return new CalculateResult { Rect = controlRect9 };

            // 右上内側
            var controlRect10 = new System.Drawing.Rectangle(pos7 + new System.Drawing.Size(margin, 0), controlSize);
            // Outside to the right, with top edges aligned.
            if (SomeScreenWorkingAreaContainRect(controlRect10))
                return new CalculateResult { Rect = controlRect10 };

            // 左下内側
            var controlRect11 = new System.Drawing.Rectangle(pos6 + new System.Drawing.Size(-controlSize.Width - margin, -controlSize.Height), controlSize);
            // Outside to the left, with bottom edges aligned.
            if (SomeScreenWorkingAreaContainRect(controlRect11))
                return new CalculateResult { Rect = controlRect11 };

            // 左上内側
            var controlRect12 = new System.Drawing.Rectangle(dragRect.Location + new System.Drawing.Size(-controlSize.Width - margin, 0), controlSize);
            // Outside to the left, with top edges aligned; this is the last candidate that keeps
            // the control outside the drag rectangle.
            if (SomeScreenWorkingAreaContainRect(controlRect12))
                return new CalculateResult { Rect = controlRect12 };

            // 右下内側（はみ出す場合）
            var pos13 = pos5 + new System.Drawing.Size(-controlSize.Width, -controlSize.Height);
            // Fallback inside the bottom-right corner, inset by margin on both axes. In the
            // example pos13 is (300,350) and the control starts at (284,334). This rectangle is
            // returned even if no screen contains it.
            var controlRect13 = new System.Drawing.Rectangle(pos13 + new System.Drawing.Size(-margin, -margin), controlSize);
            // A 1x1 rectangle at the drag rectangle's innermost bottom-right pixel, (499,399) in
            // the example, used to find which monitor holds that corner.
            var controlRightBottomMiniRect13 = new System.Drawing.Rectangle(pos13 + new System.Drawing.Size(controlSize.Width - 1, controlSize.Height - 1), new System.Drawing.Size(1, 1));
            // Matched against full Bounds, not WorkingArea. When several screens match, the first
            // in AllScreens wins; when none matches, the fallback stays unadjusted.
            var foundScreen = System.Windows.Forms.Screen.AllScreens.Where(s => s.Bounds.IntersectsWith(controlRightBottomMiniRect13)).FirstOrDefault();
            if (foundScreen != null)
            {
                if (controlRect13.Bottom > foundScreen.WorkingArea.Bottom)
                {
                    // Shifts up by the overflow plus one more margin. Example: a working-area
                    // bottom of 380 and a control bottom of 384 give a new top of 334 - 4 - 16 =
                    // 314. Only the bottom edge is corrected.
                    controlRect13.Location = new System.Drawing.Point(controlRect13.Left, controlRect13.Top - (controlRect13.Bottom - foundScreen.WorkingArea.Bottom) - margin);
                }
            }

            return new CalculateResult { Rect = controlRect13, InsideDragRegion = true };
        }

        /// <summary>
        /// Requires one single screen's working area to hold the whole rectangle. A candidate
        /// straddling two monitors is rejected even if their union would cover it.
        /// </summary>
        bool SomeScreenWorkingAreaContainRect(System.Drawing.Rectangle rect)
        {
            return System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.Contains(rect));
        }

        /// <summary>
        /// Same test against full screen bounds, which include the space that taskbars occupy.
        /// </summary>
        bool SomeScreenContainRect(System.Drawing.Rectangle rect)
        {
            return System.Windows.Forms.Screen.AllScreens.Any(s => s.Bounds.Contains(rect));
        }
    }
}
