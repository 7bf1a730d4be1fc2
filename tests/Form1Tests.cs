/*
 * Drives Form1 through its real dialogs and checks the template file it writes. Click fills the
 * text box, presses the button, and answers each dialog from a timer, recording titles in order;
 * tests check those titles and the files left in a fresh folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace DecMake.Tests
{
	public class Form1Tests
	{
		/// <summary>
		/// Each test instance gets its own new temporary folder, so an empty folder afterwards
		/// means nothing was written.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		/// <summary>
		/// Form1 に HTML を入れて作成ボタンを押し、出てくるダイアログに順に答えます。
		/// ファイル名があれば入力し、ok なら決定、そうでなければキャンセルを押します。
		/// 出てきたダイアログのタイトル (メッセージボックスは "MessageBox") を返します。
		/// </summary>
		static List<string> Click(string html, params (string name, bool ok)[] answers)
		{
			var seen = new List<string>();
			var form = new Form1();
			form.Show();
			form.Controls.OfType<TextBox>().Single().Text = html;
			// The button click blocks inside modal dialogs, so a timer ticking within their
			// message loop answers them.
			var timer = new Timer { Interval = 100 };
			Form last = null;
			timer.Tick += (s, e) =>
			{
				Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != form && f.Visible);
				// An answered dialog stays visible until its queued click runs, so it is skipped
				// to avoid answering twice.
				if (top == null || top == last) return;
				last = top;
				bool box = top.GetType().Name == "MessageBoxForm";
				seen.Add(box ? "MessageBox" : top.Text);
				// The dialog just added sits at seen.Count - 1, so the third dialog takes
				// answers[2]; dialogs past the list get no name and cancel.
				var answer = seen.Count <= answers.Length ? answers[seen.Count - 1] : (null, false);
				if (answer.name != null)
					top.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = answer.name;
				// Tick の中でモーダルが開くと Timer が止まるため、押すのは後にします
				var button = (IButtonControl)(answer.ok || box ? top.AcceptButton : top.CancelButton);
				top.BeginInvoke((Action)button.PerformClick);
			};
			timer.Start();
			form.Controls.OfType<Button>().Single().PerformClick();
			timer.Stop();
			form.Dispose();
			return seen;
		}

		[Fact]
		public void CreatesTemplateWithEachCidImage()
		{
			// 100 bytes encode to 136 base64 characters, expected below as a 76-character line
			// then a 60-character line.
			byte[] gif = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
			byte[] jpg = { 0xFF, 0xD8, 0xFF };
			string gifPath = Path.Combine(dir, "a.gif"), jpgPath = Path.Combine(dir, "b.jpg"), whm = Path.Combine(dir, "t");
			File.WriteAllBytes(gifPath, gif);
			File.WriteAllBytes(jpgPath, jpg);
			string html = "<html><body>こんにちは<img src=\"cid:one\"><img src=\"cid:two\"></body></html>";

			// The surrounding space and line break are expected to be dropped from the saved HTML
			// body.
			var seen = Click(" " + html + "\r\n", (gifPath, true), (jpgPath, true), (whm, true), (null, true));

			Assert.Equal(new[] { "oneのファイル名を選択してください", "twoのファイル名を選択してください" }, seen.Take(2));
			Assert.Equal("MessageBox", seen.Last());
			Assert.Equal(4, seen.Count);
			string g = Convert.ToBase64String(gif);
			string expected = "W-HTML-MAIL-TEMPLATE\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed;boundary=\"--1000\"\r\n\r\n"
				+ "----1000\r\nContent-Type: text/html;charset=\"Shift_JIS\"\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + html + "\r\n"
				+ "----1000\r\nContent-Type: image/gif;name=\"a.gif\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: inline;filename=\"a.gif\"\r\nContent-ID: <one>\r\n\r\n"
				+ g.Substring(0, 76) + "\r\n" + g.Substring(76) + "\r\n\r\n"
				+ "----1000\r\nContent-Type: image/jpeg;name=\"b.jpg\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: inline;filename=\"b.jpg\"\r\nContent-ID: <two>\r\n\r\n"
				+ "/9j/\r\n\r\n----1000--";
			// Read as Shift_JIS, the charset the HTML part declares, so the Japanese text compares
			// equal.
			Assert.Equal(expected, File.ReadAllText(whm + ".whm", Encoding.GetEncoding("shift_jis")));
		}

		[Fact]
		public void UnclosedCidIsNotAskedFor()
		{
			// Without a closing quote no image is asked for, leaving just the save dialog and the
			// message box.
			var seen = Click("<img src=\"cid:one>", (Path.Combine(dir, "t"), true));

			Assert.Equal(2, seen.Count);
			Assert.EndsWith("<img src=\"cid:one>\r\n----1000--", File.ReadAllText(Path.Combine(dir, "t.whm")));
		}

		[Fact]
		public void CancellingAnImageStopsBeforeSaving()
		{
			// Cancelling the first image ends the flow with a message box, so the second image is
			// never asked for.
			var seen = Click("<img src=\"cid:one\"><img src=\"cid:two\">", (Path.Combine(dir, "x.gif"), false), (null, true));

			Assert.Equal(new[] { "oneのファイル名を選択してください", "MessageBox" }, seen);
			Assert.Empty(Directory.GetFiles(dir));
		}

		[Fact]
		public void CancellingTheSaveWritesNothing()
		{
			var seen = Click("<p>x</p>", (Path.Combine(dir, "t"), false));

			Assert.Single(seen);
			Assert.Empty(Directory.GetFiles(dir));
		}
	}
}
