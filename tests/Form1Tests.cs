/*
 * Drives the decoder form end to end. The constructor writes five length-prefixed Base64 entries
 * to a temp file, shows the form, enters the path and clicks Button1, so every test starts with LV
 * already filled. The helpers read a ListView column, raise a header click, and run a search that
 * fills LV2. xUnit builds a new instance for each test, so Dispose closes the form and deletes the
 * file every time.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace SmartDecoder.Tests
{
    //Each test decodes a stream file of its own through the form that Main runs, shown under Xvfb.
    public class Form1Tests : IDisposable
    {
        //Values whose entries have one-, two- and four-byte length prefixes.
        private static readonly string[] Values = { "Tail", string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 60)),
            "Short one", new string('Z', 15000), "End" };
        private readonly Form1 form = My.MyProject.Forms.Form1;
        private readonly string path = Path.GetTempFileName();

        public Form1Tests()
        {
            // Entries sit back to back, so each expected offset is the sum of the earlier entry
            // sizes: 9, then 9+3602=3611, 3611+13=3624, and 3624+20004=23628.
            File.WriteAllBytes(path, Values.SelectMany(Entry).ToArray());
            form.Show();
            form.TextBox1.Text = path;
            form.Button1.PerformClick();
        }

        public void Dispose()
        {
            form.Dispose();
            File.Delete(path);
        }

        //A stream entry: the compressed length prefix, then the Base64 text of the value's UTF-8 bytes.
        private static byte[] Entry(string value)
        {
            byte[] text = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
            int n = text.Length;
            // The top bits of the first byte mark the width: 3600 becomes 0x8E 0x10, and 20000,
            // above 0x3FFF, becomes 0xC0 0x00 0x4E 0x20.
            byte[] prefix = n < 0x80 ? new[] { (byte)n }
                : n < 0x4000 ? new[] { (byte)(0x80 | n >> 8), (byte)n }
                : new[] { (byte)(0xC0 | n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
            return prefix.Concat(text).ToArray();
        }

        private string[] Column(ListView list, int column) =>
            list.Items.Cast<ListViewItem>().Select(item => item.SubItems[column].Text).ToArray();

        /// <summary>
        /// OnColumnClick is protected, so reflection raises the ColumnClick event the way a header
        /// click would.
        /// </summary>
        private void ClickColumn(int column) =>
            typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form.LV, new object[] { new ColumnClickEventArgs(column) });

        private void Search(string text)
        {
            form.TextBox3.Text = text;
            form.Button3.PerformClick();
        }

        [Fact]
        public void DecodeListsEveryStringByItsOffset()
        {
            Assert.Equal("Strings found : 5", form.Label1.Text);
            Assert.Equal(new[] { "0", "9", "3611", "3624", "23628" }, Column(form.LV, 0));
            Assert.Equal(Values, Column(form.LV, 1));
        }

        [Fact]
        public void SelectingARowShowsItsValue()
        {
            form.LV.Items[1].Selected = true;
            Assert.Equal(Values[1], form.TextBox2.Text);
        }

        [Fact]
        public void HeadersSortValueAsTextAndIdAsNumber()
        {
            ClickColumn(1);
            // Ascending by value text: End, Short one, Tail, The quick..., then the Z run.
            Assert.Equal(new[] { "23628", "3611", "0", "9", "3624" }, Column(form.LV, 0));
            ClickColumn(0);
            // Comparing as text would put 23628 before 3611, so this order shows the ids are
            // compared as numbers.
            Assert.Equal(new[] { "0", "9", "3611", "3624", "23628" }, Column(form.LV, 0));
        }

        [Fact]
        public void EachHeaderClickTogglesTheOrder()
        {
            ClickColumn(0);
            ClickColumn(0);
            // The second click on the same header reverses the order, and the third restores it.
            Assert.Equal(new[] { "23628", "3624", "3611", "9", "0" }, Column(form.LV, 0));
            ClickColumn(0);
            Assert.Equal(new[] { "0", "9", "3611", "3624", "23628" }, Column(form.LV, 0));
        }

        [Fact]
        public void SearchListsMatchesIgnoringCase()
        {
            Search("SHORT");
            // 2 is the entry's position in decoded order and 3611 is its offset.
            Assert.Equal(new[] { "2" }, Column(form.LV2, 0));
            Assert.Equal(new[] { "3611" }, Column(form.LV2, 1));
        }

        [Fact]
        public void SearchForEmptyTextDoesNothing()
        {
            Search("  ");
            Assert.Empty(form.LV2.Items);
        }

        [Fact]
        public void SelectingAResultSelectsItsRowAfterTheListIsSorted()
        {
            Search("e");
            ClickColumn(1);
            // The matches for "e" are entries 1, 2 and 4, so this third result is End at 23628,
            // which sorting moved to the top row. The selection has to follow the offset, not the
            // row index.
            form.LV2.Items[2].Selected = true;
            Assert.Equal(new[] { "23628" }, form.LV.SelectedItems.Cast<ListViewItem>().Select(item => item.Text));
        }
    }
}
