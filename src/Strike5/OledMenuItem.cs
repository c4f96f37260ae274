using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.CompilerServices;

using Zalvazo.Helpers;

using Zalvazo.Internet;

namespace Strike5
{
    /// <summary>
    /// The buttons beside the OLED screen, each by the number that the keyboard reports for it
    /// </summary>
    enum OledAppButtons : uint
    {
        /// <summary>
        /// Strike5 casts raw report numbers to this enum and handles Left and Right itself; items
        /// get only the others through ButtonPressed, including numbers not listed here.
        /// </summary>
        Left = 1,
        Right = 2,
        Up = 3,
        Down = 4,
        Select = 5
    }

    /// <summary>
    /// Base for the pages shown on the OLED. Each item draws into Screen and pushes a copy through
    /// the screen update delegate.
    /// </summary>
    abstract class OledMenuItem
    {
        protected const int ICON_Y_POSITION_OFFSET = 0;
        protected const int ICON_X_POSITION_OFFSET = 0;

        public const int BITMAP_SIZE_WIDTH = 96;
        public const int BITMAP_SIZE_HEIGHT = 96;

        public const int INNER_SQUARE_SIZE = 72;

        /// <summary>
        /// Covers pixels 11 to 82 on both axes of the 96x96 page, leaving 11 pixels before and 13
        /// after.
        /// </summary>
        public readonly Rectangle InnerSquare = new Rectangle(
            11,
            11,
            INNER_SQUARE_SIZE,
            INNER_SQUARE_SIZE);

        #region Delegates
        /// <summary>
        /// Delegate to signal that this item has updated the oled screen
        /// </summary>
        /// <param name="image"></param>
        public delegate void ImageUpdatedDelegate(Bitmap image);

        /// <summary>
        /// Delegate to signal that this item has changed the color of the 
        /// segment display
        /// </summary>
        /// <param name="sender">the requesting item</param>
        public delegate void SegmentColourChangeDelegate(OledMenuItem sender);
        #endregion //Delegates

        #region Constructor


        /// <summary>
        /// Constructor for OledMenuItems
        /// </summary>
        /// <param name="screenUpdate">Handler for the screen update, this parameter is required</param>
        /// <param name="segmentUpdate">Handler for the segment update, can be null</param>
        public OledMenuItem(ImageUpdatedDelegate screenUpdate, SegmentColourChangeDelegate segmentUpdate)
        {
            FontColour = Color.White;
            ArcColourPen = new Pen(new SolidBrush(Color.FromArgb(0, 174, 239)), 6);
            // Stays Transparent until a subclass sets a colour and calls SendSegmentUpdate.
            SegmentColour = Color.Transparent;

            m_sendScreenUpdate = screenUpdate;
            m_segmentColourChange = segmentUpdate;
        }

        private ImageUpdatedDelegate m_sendScreenUpdate;
        private SegmentColourChangeDelegate m_segmentColourChange;
        #endregion //Constructor

        #region Properties
        /// <summary>
        /// Gets the current color of the segments
        /// </summary>
        public Color SegmentColour { get; protected set; }

        /// <summary>
        /// Gets or sets whether this item is the currently active
        /// item that is being displayed
        /// </summary>
        public virtual bool IsActive
        {
            get
            {
                return m_isActive;
            }
            set
            {
                // IsActiveChanged runs only on a real change, so setting the same value again does
                // not redraw.
                if (m_isActive == value)
                {
                    return;
                }
                m_isActive = value;
                IsActiveChanged();
            }
        }

        /// <summary>
        /// Returns the currently drawn page
        /// </summary>
        protected System.Drawing.Bitmap Screen
        {
            get;
            set;
        }


        /// <summary>
        /// Enables you to set the color of the text that is drawn to the
        /// OLED Screen
        /// </summary>
        protected Color FontColour { get; set; }


        /// <summary>
        /// Enables you to set the color of the arc that is drawn to the 
        /// OLED Screen
        /// </summary>
        protected Pen ArcColourPen { get; set; }

        #endregion //Properties


        #region Functions
        /// <summary>
        /// Creates a new blank 96x96 bitmat
        /// This blank page should be used in finding the visual location of shapes
        /// Does not provide padding, draw items in their absolute positions
        /// </summary>
        /// <returns>A new 96x96 bitmap of the format Format32bppRgb</returns>
        public static Bitmap NewBlankPage()
        {
            // Create a new, empty bitmap to draw on.
            return new Bitmap(
                BITMAP_SIZE_WIDTH,
                BITMAP_SIZE_HEIGHT,
                PixelFormat.Format32bppRgb);
        }

        /// <summary>
        /// Is called when any button is pressed
        /// </summary>
        /// <param name="button">Which button was pressed</param>
        public virtual void ButtonPressed(
            OledAppButtons button,
            bool pressedState)
        {
        }

        /// <summary>
        /// Calls to update the screen
        /// </summary>
        public virtual void Refresh()
        {
            // ScreenLock is static, so items of all keyboards send one at a time. Screen must be
            // set first, because SendScreenUpdate clones it.
            lock (ScreenLock)
            {
                SendScreenUpdate(Screen);
            }
        }

        /// <summary>
        /// Draws the current text on the screen based on its position which
        /// if left at MinValue, will position itself in the dead center
        /// </summary>
        /// <param name="drawPage">bitmap to draw on</param>
        /// <param name="text">the text to be displayed</param>
        /// <param name="renderFont">the font to be drawn</param>
        /// <param name="xPosition">Absolute position on the screen</param>
        /// <param name="yPosition">Absolute position on the screen</param>
        public void DrawString(
            Bitmap drawPage,
            string text,
            Font renderFont,
            Brush renderColour,
            int xPosition,
            int yPosition)
        {
            // int.MinValue in either position centres the text on that axis.
            Graphics drawGfx = Graphics.FromImage(drawPage);
            drawGfx.TextRenderingHint = TextRenderingHint.AntiAlias;

            Size size = new Size(0, 0);

            if (xPosition == int.MinValue || yPosition == int.MinValue)
            {
                // The text is only measured when one of the axes is centred.
                size = System.Windows.Forms.TextRenderer.MeasureText(text, renderFont);
            }

            int x;
            int y;
            if (xPosition == int.MinValue)
            {
                // Half the font size is taken off the measured width. Example: page 96, text 40,
                // font size 12 gives (96 - (40 - 6)) >> 1 = 31.
                x = (drawPage.Width - (size.Width - ((int)renderFont.Size >> 1))) >> 1;
            }
            else
            {
                x = xPosition;
            }


            if (yPosition == int.MinValue)
            {
                // Example: page 96, text height 30 gives (96 - 30) >> 1 = 33.
                y = (drawPage.Height - size.Height) >> 1;
            }
            else
            {
                y = yPosition;
            }

            drawGfx.DrawString(
                text,
                renderFont,
                renderColour,
                x,
                y);

            drawGfx.Dispose();
        }

        /// <summary>
        /// Allows you to draw a time on the oled, will automatically position itself in the
        /// center if left at Minvalue.  Requires a valid hour from 0 - 99 and a valid minute from
        /// 0 - 99 as well and will seperate the time to make sure single digits are show before
        /// the colon
        /// </summary>
        public void DrawTime(
            Bitmap drawPage,
            int leftNumber,
            int rightNumber,
            bool showSepa,
            Font renderFont,
            Brush renderColour,
            int xPosition,
            int yPosition)
        {
            // Each number is split by /10 and %10. Example: 7 gives "0" and "7". 123 gives "12"
            // and "3", so values above 99 put two digits in the high slot.
            Graphics drawGfx = Graphics.FromImage(drawPage);
            drawGfx.TextRenderingHint = TextRenderingHint.AntiAlias;

            string leftNumberOne = (leftNumber / 10).ToString("0");
            string leftNumberTwo = (leftNumber % 10).ToString("0");

            string sepaNumber = ":";

            string rightNumberOne = (rightNumber / 10).ToString("0");
            string rightNumberTwo = (rightNumber % 10).ToString("0");

            // The slot rectangles are recomputed only when the font or the requested position
            // changes.
            SetDrawPositions(drawPage, renderFont, xPosition, yPosition);

            StringFormat timeFormat = new StringFormat();
            timeFormat.Alignment = StringAlignment.Center;
            // NoClip lets glyphs wider than their slot draw in full instead of being cut.
            timeFormat.FormatFlags |= StringFormatFlags.NoClip;

            drawGfx.DrawString(
                leftNumberOne,
                renderFont,
                renderColour,
                m_hourHighRect,
                timeFormat);

            drawGfx.DrawString(
                leftNumberTwo,
                renderFont,
                renderColour,
                m_hourLowRect,
                timeFormat);

            drawGfx.DrawString(
                rightNumberOne,
                renderFont,
                renderColour,
                m_minHighRect,
                timeFormat);

            drawGfx.DrawString(
                rightNumberTwo,
                renderFont,
                renderColour,
                m_minLowRect,
                timeFormat);

            // Without the colon its slot stays empty, so the digits keep their place whether or
            // not the colon is shown.
            if (showSepa)
            {
                drawGfx.DrawString(
                    sepaNumber,
                    renderFont,
                    renderColour,
                    m_sepaRect,
                    timeFormat);
            }
        }

        /// <summary>
        /// Sends the update to the OLED device
        /// </summary>
        protected void SendScreenUpdate(Bitmap image)
        {
            if (m_sendScreenUpdate == null)
            {
                return;
            }

            // The handler gets its own copy, so later drawing on Screen does not change an image
            // that is already handed over.
            m_sendScreenUpdate((Bitmap)image.Clone());
        }

        /// <summary>
        /// Sends the update to the 7 segment device
        /// </summary>
        protected void SendSegmentUpdate()
        {
            // The segment handler may be null, as the constructor allows.
            if (m_segmentColourChange == null)
            {
                return;
            }

            m_segmentColourChange(this);
        }



        /// <summary>
        /// Is called when this object has become tainted and will need to update
        /// its screen
        /// </summary>
        protected virtual void IsActiveChanged()
        {
        }




        /// <summary>
        /// Overlays the Icon in the dead center of the screen
        /// </summary>
        /// <param name="icon"></param>
        protected void DrawIcon(Bitmap icon)
        {
            DrawIcon(icon, int.MinValue, int.MinValue);
        }

        /// <summary>
        /// Overlays the Icon exactly on screen
        /// </summary>
        /// <param name="icon"></param>
        protected void DrawIcon(Bitmap icon, int x, int y)
        {
            // int.MinValue centres on that axis. Example: a 48-pixel icon gives (96 - 48) >> 1 =
            // 24.
            if (x == int.MinValue)
            {
                x = (BITMAP_SIZE_WIDTH - icon.Width) >> 1;
            }

            if (y == int.MinValue)
            {
                y = (BITMAP_SIZE_HEIGHT - icon.Height) >> 1;
            }

            //Copies the Icons data onto the screen
            Graphics iconCopy = Graphics.FromImage(Screen);
            iconCopy.DrawImageUnscaledAndClipped(
            icon,
                new Rectangle(
                    x,
                    y,
                    icon.Width,
                    icon.Height));
        }

        private void SetDrawPositions(
            Bitmap drawPage,
            Font measureFont,
            int xPosition,
            int yPosition)
        {
            // The cache key is the font and the requested positions, including the int.MinValue
            // sentinels, not the resolved ones. A page of another size with the same key reuses
            // the old slots.
            if (m_renderedFont != null && m_renderedFont.Equals(measureFont) &&
                m_renderedXPos == xPosition && m_renderedYPos == yPosition)
            {
                return;
            }

            m_renderedFont = measureFont;
            m_renderedXPos = xPosition;
            m_renderedYPos = yPosition;

            // "00" minus "0" gives the width of one digit without counting the padding twice.
            // Example: 20 and 32 give a 12-pixel slot.
            Size numberMeasure = System.Windows.Forms.TextRenderer.MeasureText("0", measureFont);
            Size sepaSize = System.Windows.Forms.TextRenderer.MeasureText("00", measureFont);

            // The figures are not proportional and big chars like h are much bigger then the baseline counterpart.
            // So missing the inheritted and the leading are a bit smaller.
            Size missingBaseline = new Size(
                (int)(measureFont.SizeInPoints / 3),
                measureFont.Height);

            sepaSize = new Size(sepaSize.Width - numberMeasure.Width, numberMeasure.Height);

            if (xPosition == int.MinValue)
            {
                // The colon slot is a third of the size in points: 18 pt gives 6. Four digit slots
                // plus the colon slot are centred. Example: slot 12, colon 6 gives (96 - 54) >> 1
                // = 21.
                xPosition = (drawPage.Width - ((sepaSize.Width * 4) + missingBaseline.Width)) >> 1;
            }
            if (yPosition == int.MinValue)
            {
                yPosition = (drawPage.Height - sepaSize.Height) >> 1;
                // Moves the time 4 pixels below the computed centre.
                yPosition += 4;
            }

            // With x 21, slot 12 and colon 6, the slots start at 21 and 33, the colon at 45, and
            // the minutes at 51 and 63.
            Point locationHigh = new Point(xPosition, yPosition);
            Point locationLow = new Point(sepaSize.Width + xPosition, yPosition);
            Point locationSepa = new Point(2 * sepaSize.Width + xPosition, yPosition);

            Point locationHighMin = new Point(
                missingBaseline.Width + (2 * sepaSize.Width) + xPosition,
                yPosition);
            Point locationLowMin = new Point(
                missingBaseline.Width + (3 * sepaSize.Width) + xPosition,
               yPosition);

            m_hourHighRect = new RectangleF(locationHigh, sepaSize);
            m_hourLowRect = new RectangleF(locationLow, sepaSize);
            // The colon slot takes the font's full line height, not the digit height.
            m_sepaRect = new RectangleF(locationSepa, missingBaseline);
            m_minHighRect = new RectangleF(locationHighMin, sepaSize);
            m_minLowRect = new RectangleF(locationLowMin, sepaSize);
        }
        #endregion //Functions

        #region MemberData
        /// <summary>
        /// Static: one lock shared by every item instance.
        /// </summary>
        protected static readonly object ScreenLock = new object();
        private Boolean m_isActive;

        private RectangleF m_hourHighRect;
        private RectangleF m_hourLowRect;
        private RectangleF m_sepaRect;
        private RectangleF m_minHighRect;
        private RectangleF m_minLowRect;
        private Font m_renderedFont;
        private int m_renderedXPos;
        private int m_renderedYPos;

        #endregion //MemberData
    }
}
