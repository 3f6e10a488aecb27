/*
 * Checks the screen framework's parts one by one. MenuManager loads the menu files kept beside
 * this source and runs registered actions in order with its menu changes. HungryTextBox text drawn
 * through a mask is judged by counts and columns of dark pixels rather than exact images.
 * ExtendedDataGridView moves its selection over hidden rows and columns. The internal BppBitmap
 * turns panel bits into an image, and a Screen's drawn child controls are checked in a
 * UsbServiceRig's screen image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using CustomControl.HungryTextBox;
using Weltezo.Menus;
using Weltezo.Menus.Keyboard;
using Weltezo.Screens.Framework;
using Weltezo.Tests.Common;
using Xunit;

namespace Weltezo.Tests.Screens
{
    public class MenuTests
    {
        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the menus are read
        /// from data/Menus beside the sources and not from the build output.
        /// </summary>
        private static DirectoryInfo MenuFolder([CallerFilePath] string here = "")
        {
            return new DirectoryInfo(Path.Combine(Path.GetDirectoryName(here), "data", "Menus"));
        }

        private delegate void VoidHandler();

        [Fact]
        public void LoadMenuFolder_ShowsTheFirstMenuAndSelectingAnItemRunsItsAction()
        {
            var menu = new MenuManager();
            var ran = new List<string>();
            int loaded = 0, changed = 0;
            menu.FinishedLoading += (s, e) => loaded++;
            menu.MenuChanged += (s, e) => changed++;
            // Actions register either as an ActionScript object or by id and delegate; this test
            // uses both forms.
            menu.ActionScript.RegisterAction(new ActionScript { Id = "EnableSlaveMode", Callback = new VoidHandler(() => ran.Add("slave")) });
            menu.ActionScript.RegisterAction("EnableMasterMode", new VoidHandler(() => ran.Add("master")));

            // Loading raises FinishedLoading once and shows the first menu without raising
            // MenuChanged, as the count of 0 at the end confirms.
            menu.LoadMenuFolder(MenuFolder());

            Assert.Equal(1, loaded);
            Assert.Equal(new[] { "Restart", "Slave", "Master" }, menu.CurrentMenu.Items.ConvertAll(i => i.ToString()));

            // Slave and Master run their registered actions in selection order and open no menu.
            menu.CurrentMenu.Items[1].SelectItem();
            menu.CurrentMenu.Items[2].SelectItem();

            Assert.Equal(new[] { "slave", "master" }, ran);
            Assert.Equal(0, changed);
        }

        [Fact]
        public void SelectItem_RunsTheActionThenOpensTheSubMenuOfAnotherFile()
        {
            var menu = new MenuManager();
            var ran = new List<string>();
            // Both the change handler and the show action log the current menu's name, which
            // records whether the action ran before or after the menu switched.
            menu.MenuChanged += (s, e) => ran.Add("menu " + menu.CurrentMenu.Name);
            menu.ActionScript.RegisterAction("ShowRestartDialog", new VoidHandler(() => ran.Add("show " + menu.CurrentMenu.Name)));
            menu.ActionScript.RegisterAction("HideRestartDialog", new VoidHandler(() => ran.Add("hide")));
            menu.LoadMenuFolder(MenuFolder());

            // Restart runs ShowRestartDialog while Main is still current, then opens the Restart
            // menu held in another file.
            menu.CurrentMenu.Items[0].SelectItem();
            Assert.Equal(new[] { "Yes", "", "No" }, menu.CurrentMenu.Items.ConvertAll(i => i.ToString()));

            // An item with neither action nor menu does nothing.
            menu.CurrentMenu.Items[1].SelectItem();
            // No runs HideRestartDialog and then returns to Main.
            menu.CurrentMenu.Items[2].SelectItem();

            Assert.Equal(new[] { "show Main", "menu Restart", "hide", "menu Main" }, ran);
        }
    }

    public class HungryTextBoxTests
    {
        /// <summary>
        /// Dark pixels inside the border of the box.
        /// </summary>
        private static int InnerDarkPixels(Bitmap image)
        {
            return Ui.Dark(image, new Rectangle(2, 2, image.Width - 4, image.Height - 4));
        }

        /// <summary>
        /// The right-most column holding a dark run at least as tall as the given length.
        /// </summary>
        private static int RightmostTallColumn(Bitmap image, int length)
        {
            // Columns run right to left from width - 3 down to 2, and rows from 1 to height - 2.
            // The run counts consecutive dark pixels down a column and resets on a light one, so
            // the first column to reach length is the right-most one, and -1 means none does.
            for (int x = image.Width - 3; x >= 2; x--)
            {
                int run = 0;
                for (int y = 1; y < image.Height - 1; y++)
                {
                    run = Ui.Dark(image.GetPixel(x, y)) ? run + 1 : 0;
                    if (run >= length)
                        return x;
                }
            }
            return -1;
        }

        private static Bitmap RenderWithCursorShown(HungryTextBox box)
        {
            // The cursor blinks: it is drawn in the second half of each second.
            Ui.PumpUntil(() => DateTime.Now.Millisecond >= 550 && DateTime.Now.Millisecond < 850);
            // The 550 to 850 ms window keeps the render clear of both ends of the half in which
            // the cursor is drawn.
            return Ui.Render(box);
        }

        [Fact]
        public void TextInput_ShowsTheTextThroughItsMask_SelectedWhileAReplaceIsPending_ThenWithTheCursorAtItsEnd()
        {
            Ui.Run(() =>
            {
                // The mask ###.### places a dot after the third digit, so 1921 shows as 192.1 and
                // 19216 as 192.16.
                var info = new HungryTextBoxTextInputInfo("###.###", true, false);
                var box = new HungryTextBox(info) { Font = new Font(FontFamily.GenericSansSerif, 9f) };
                box.Size = new Size(100, 24);
                // Focus is removed in finally, so a failed assertion still releases it before the
                // box is disposed.
                Focusable.SetFocus(box);
                try
                {
                    info.Text = "1921";
                    Ui.PumpUntil(() => box.Text == "192.1");
                    Assert.Equal("192.1", box.Text);
                    // The pending replace selects the whole text: it is drawn on a filled bar.
                    int selected = InnerDarkPixels(Ui.Render(box));

                    info.Text = "19";
                    Ui.PumpUntil(() => box.Text == "19");
                    // A 14-pixel dark run marks the cursor bar; this is its column after two
                    // characters.
                    int shortCursor = RightmostTallColumn(RenderWithCursorShown(box), 14);

                    info.Text = "19216";
                    Ui.PumpUntil(() => box.Text == "192.16");
                    Bitmap typed = RenderWithCursorShown(box);
                    int longCursor = RightmostTallColumn(typed, 14);

                    // The selected render must hold more than twice the dark pixels of the plain
                    // one. The four added characters (2, ., 1, 6) must move the cursor more than
                    // 10 pixels to the right.
                    Assert.True(selected > 2 * InnerDarkPixels(typed), selected + " vs " + InnerDarkPixels(typed));
                    Assert.True(shortCursor > 2, "no cursor drawn");
                    Assert.True(longCursor > shortCursor + 10, shortCursor + " -> " + longCursor);
                }
                finally
                {
                    Focusable.RemoveFocus(box);
                    box.Dispose();
                }
            });
        }
    }

    public class ExtendedDataGridViewTests
    {
        private static ExtendedDataGridView Grid(int rows)
        {
            // With MultiSelect off and no new-row line, there is one selected cell and only real
            // rows. CreateControl creates the grid's handle without showing it.
            var grid = new ExtendedDataGridView { MultiSelect = false, AllowUserToAddRows = false, Size = new Size(300, 200) };
            grid.Columns.Add(new HungryTextBoxColumn { Name = "A" });
            grid.Columns.Add(new HungryTextBoxColumn { Name = "B" });
            for (int i = 0; i < rows; i++)
                grid.Rows.Add("a" + i, "b" + i);
            grid.CreateControl();
            return grid;
        }

        private static Point Selected(ExtendedDataGridView grid)
        {
            DataGridViewCell cell = grid.SelectedCell();
            return new Point(cell.ColumnIndex, cell.RowIndex);
        }

        [Fact]
        public void MoveSelection_SkipsHiddenRowsAndColumns_AndStaysAtTheEdge()
        {
            Ui.Run(() =>
            {
                using (ExtendedDataGridView grid = Grid(4))
                {
                    // Row 1 is hidden. Moving down from (0, 0) skips to row 2, further downs stop
                    // at row 3, and two ups pass over row 1 back to row 0.
                    grid.Rows[1].Visible = false;
                    grid.Rows[0].Cells[0].Selected = true;

                    grid.MoveSelectionRowDown();
                    Assert.Equal(new Point(0, 2), Selected(grid));
                    grid.MoveSelectionRowDown();
                    grid.MoveSelectionRowDown();
                    Assert.Equal(new Point(0, 3), Selected(grid));
                    grid.MoveSelectionRowUp();
                    grid.MoveSelectionRowUp();
                    Assert.Equal(new Point(0, 0), Selected(grid));

                    grid.MoveSelectionColumnRight();
                    Assert.Equal(new Point(1, 0), Selected(grid));
                    // Column 1 is the last column, so moving right again leaves the selection
                    // where it is.
                    grid.MoveSelectionColumnRight();
                    Assert.Equal(new Point(1, 0), Selected(grid));

                    // Reading order: past the last column of a row comes the next visible row.
                    grid.MoveSelectionNext();
                    // Row 1 is still hidden, so the next row in reading order is row 2.
                    Assert.Equal(new Point(0, 2), Selected(grid));
                }
            });
        }
    }

    public class BppBitmapTests
    {
        [Fact]
        public void PanelBits_BecomeAnImageTurnedAQuarter_WithSetBitsWhiteAndClearBitsBlue()
        {
            // 8 x 4 pixels, one bit a pixel, rows padded to 4 bytes.
            byte[] data = { 0x80, 0, 0, 0, 0x40, 0, 0, 0, 0, 0, 0, 0, 0x01, 0, 0, 0 };

            // BppBitmap is internal to the framework.
            Type type = typeof(Weltezo.Screens.Framework.Screen).Assembly.GetType("Weltezo.Screens.Framework.BppBitmap");
            // Built by reflection from the data with width 8 and height 4. Worked: 0x80 in row 0
            // is pixel (0, 0), 0x40 in row 1 is (1, 1), 0x01 in row 3 is (7, 3), and row 2 is
            // empty. Turned, these land at (0, 7), (1, 6) and (3, 0).
            var image = (Bitmap)type.GetProperty("Image").GetValue(Activator.CreateInstance(type, data, 8, 4));

            // The quarter turn swaps the width and the height.
            Assert.Equal(new Size(4, 8), image.Size);
            var white = new List<Point>();
            // Scanning x first, then y, collects the white pixels in the same order as the
            // expected list; every other pixel must be exactly blue.
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 8; y++)
                {
                    Color c = image.GetPixel(x, y);
                    if (c.ToArgb() == Color.White.ToArgb())
                        white.Add(new Point(x, y));
                    else
                        Assert.Equal(Color.Blue.ToArgb(), c.ToArgb());
                }
            // (x, y) of the panel lands on (y, 7 - x).
            Assert.Equal(new[] { new Point(0, 7), new Point(1, 6), new Point(3, 0) }, white);
        }
    }

    public class ScreenRenderTests
    {
        /// <summary>
        /// A panel screen with a black square half covered by a white panel added after it, and a
        /// framed child that holds a black square of its own.
        /// </summary>
        private class PanelScreen : Weltezo.Screens.Framework.Screen
        {
            public PanelScreen()
            {
                Size = new Size(256, 64);
                var frame = new UserControl { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Location = new Point(20, 10), Size = new Size(60, 40) };
                // The frame's one-pixel border puts its client area at (21, 11), so this square
                // lands at (31, 21) to (40, 30) on the screen.
                frame.Controls.Add(new Panel { BackColor = Color.Black, Location = new Point(10, 10), Size = new Size(10, 10) });
                Controls.Add(frame);
                // This white panel covers x 210 to 239, which hides the black square's right half,
                // x 210 to 219.
                Controls.Add(new Panel { BackColor = Color.Black, Location = new Point(200, 20), Size = new Size(20, 20) });
                Controls.Add(new Panel { BackColor = Color.White, Location = new Point(210, 10), Size = new Size(30, 40) });
            }
        }

        [Fact]
        public void Screen_SendsThePanelAnImageWithItsChildControlsInTheirPlaces()
        {
            Ui.Run(() =>
            {
                using (var rig = new UsbServiceRig("showsafe pid=0x0220 id=0x71 version=5.0.3 screen=256x65x1 reverse=yes\n"))
                using (var screen = new PanelScreen())
                {
                    screen.Show();
                    screen.AcwConnector = new AcwScreenConnector();
                    screen.AcwConnector.ConnectToAcw();
                    screen.ScreenId = 113;
                    // The panel's size comes back, then the screen draws itself and sends the image.
                    Ui.PumpUntil(() => rig.HasLine("showsafe: screen layer 0 being written"), 20);
                    Ui.PumpUntil(() => false, 1);

                    Bitmap image = rig.Screen("showsafe", 0);

                    // The panel shows the image a row higher (006 packs the ShowSafe screen one
                    // row off), so the squares are checked a row inside their top and bottom.
                    // As DrawToBitmap on Windows draws them, the child added last comes out on top.
                    Assert.Equal(180, Ui.Dark(image, new Rectangle(200, 21, 10, 18)));
                    // The covered right half has no dark pixels.
                    Assert.Equal(0, Ui.Dark(image, new Rectangle(210, 21, 10, 18)));
                    // The grandchild sits inside the frame's one-pixel border.
                    Assert.Equal(80, Ui.Dark(image, new Rectangle(31, 22, 10, 8)));
                    // Whole image: the square's visible half, 10 x 20 = 200, plus the 10 x 10
                    // grandchild, 100, makes 300, so no other pixel may be dark.
                    Assert.Equal(300, Ui.Dark(image, new Rectangle(0, 0, image.Width, image.Height)));
                }
            });
        }
    }
}
