using System.Drawing;
using System.Windows.Forms;

namespace Elrelia.Signer.Service
{
    /// <summary>
    /// A row of exListBox: an icon, a title and a detail text under it.
    /// </summary>
    public class exListBoxItem
    {
        public exListBoxItem(int id, string title, string details, Image image)
        {
            Id = id;
            Title = title;
            Details = details;
            ItemImage = image;
        }

        public int Id { get; set; }
        public string Title { get; set; }
        public string Details { get; set; }
        public Image ItemImage { get; set; }

        public override string ToString()
        {
            return Title;
        }
    }

    /// <summary>
    /// Owner-drawn list of exListBoxItem rows, each ItemHeight high: the icon on the left, the title
    /// in bold and the details below it.
    /// </summary>
    public class exListBox : ListBox
    {
        public exListBox()
        {
            this.DrawMode = DrawMode.OwnerDrawVariable;
            this.ItemHeight = 100;
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            e.ItemHeight = this.ItemHeight;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                exListBoxItem item = Items[e.Index] as exListBoxItem;
                Color color = (e.State & DrawItemState.Selected) == DrawItemState.Selected ? SystemColors.HighlightText : ForeColor;
                int left = e.Bounds.Left + 4;
                if (item?.ItemImage != null)
                {
                    e.Graphics.DrawImage(item.ItemImage, left, e.Bounds.Top + 4, 32, 32);
                    left += 40;
                }
                using (Font bold = new Font(Font, FontStyle.Bold))
                using (Brush brush = new SolidBrush(color))
                {
                    e.Graphics.DrawString(item?.Title ?? Items[e.Index].ToString(), bold, brush, left, e.Bounds.Top + 4);
                    RectangleF details = new RectangleF(left, e.Bounds.Top + 4 + bold.Height, e.Bounds.Right - left, e.Bounds.Height - bold.Height - 4);
                    e.Graphics.DrawString(item?.Details ?? "", Font, brush, details);
                }
            }
            e.DrawFocusRectangle();
        }
    }
}
