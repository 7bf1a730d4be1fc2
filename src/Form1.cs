/*
 * Builds a decorative-mail template from the HTML in the text box, wrapped as the first part of a
 * multipart MIME document. Each quoted "cid:" reference in that HTML prompts the user for an image
 * file, which is appended base64-encoded as an inline part carrying that Content-ID. The result is
 * saved as a Shift_JIS file, and cancelling any image prompt abandons the whole template.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace DecMake
{
	public partial class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		}

		// テンプレート作成
		private void button1_Click(object sender, EventArgs e)
		{
			StringBuilder fileText = new StringBuilder();
			
			fileText.Append("W-HTML-MAIL-TEMPLATE\r\n");
			fileText.Append("MIME-Version: 1.0\r\n");
			fileText.Append("Content-Type: multipart/mixed;boundary=\"--1000\"\r\n");
			fileText.Append("\r\n");
			fileText.Append("----1000\r\n");
			fileText.Append("Content-Type: text/html;charset=\"Shift_JIS\"\r\n");
			fileText.Append("Content-Transfer-Encoding: 8bit\r\n");
			fileText.Append("\r\n");
			fileText.Append(this.textBox1.Text.Trim());
			fileText.Append("\r\n");

			// cid:XXXX"で検索する
			int iIndexBefore = 0;
			// Each search resumes at the previous closing quote, so every reference is visited
			// once in text order, and a repeated CID prompts again.
			for (int i = this.textBox1.Text.IndexOf("\"cid:"); i >= 0; i = this.textBox1.Text.IndexOf("\"cid:", iIndexBefore))
			{
				// 最初の位置と、cid:までの文字数は分かっている
				// ダブルクォートで終わる位置を探す
				int iEndCID = this.textBox1.Text.IndexOf("\"", i + 1);
				// ダブルクォートで終わっていなければ検索を終える
				if (iEndCID < 0)
				{
					break;
				}
				// CIDを取得する
				string sCID = this.textBox1.Text.Substring(i + 5, iEndCID - i - 5);

				// ファイルを選択する
				OpenFileDialog oFileDlg = new OpenFileDialog();
				oFileDlg.Title = sCID + "のファイル名を選択してください";
				oFileDlg.Filter = "画像ファイル(*.jpg;*.gif)|*.jpg;*.gif";
				if (oFileDlg.ShowDialog(this) == DialogResult.OK)
				{
					BinaryReader oBRd = new BinaryReader(new FileStream(oFileDlg.FileName, FileMode.Open, FileAccess.Read));
					byte[] buf = oBRd.ReadBytes((int)oBRd.BaseStream.Length);
					string base64Str = System.Convert.ToBase64String(buf);
					oBRd.Close();

					fileText.Append("----1000\r\n");
					fileText.Append("Content-Type: ");
					// Only a ".jpg" extension (any case) yields image/jpeg; every other chosen
					// file is labelled image/gif.
					if (System.IO.Path.GetExtension(oFileDlg.FileName).ToLower().Equals(".jpg"))
					{
						fileText.Append("image/jpeg");
					}
					else
					{
						fileText.Append("image/gif");
					}
					fileText.Append(";name=\"");
					fileText.Append(System.IO.Path.GetFileName(oFileDlg.FileName));
					fileText.Append("\"\r\n");
					fileText.Append("Content-Transfer-Encoding: base64\r\n");
					fileText.Append("Content-Disposition: inline;filename=\"");
					fileText.Append(System.IO.Path.GetFileName(oFileDlg.FileName));
					fileText.Append("\"\r\n");
					fileText.Append("Content-ID: <");
					fileText.Append(sCID);
					fileText.Append(">\r\n");
					fileText.Append("\r\n");
					// Splits the base64 text into 76-character lines; for length 200, iRowCnt is 2
					// and the lines cover 0-75, 76-151 and 152-199, while an exact multiple such
					// as 152 ends with an empty line.
					int iRowCnt = base64Str.Length / 76;
					for (int j = 0; j <= iRowCnt; j++)
					{
						if (j * 76 + 76 > base64Str.Length)
						{
							fileText.Append(base64Str.Substring(j * 76));
						}
						else
						{
							fileText.Append(base64Str.Substring(j * 76, 76));
						}
						fileText.Append("\r\n");
					}
					fileText.Append("\r\n");
				}
				else
				{
					// 中止した場合
					MessageBox.Show("処理が中断されました");
					// Returns before the save dialog, so nothing built so far is written.
					return;
				}
				iIndexBefore = iEndCID;
			}
			fileText.Append("----1000--");

			// 保存する
			SaveFileDialog sFileDlg = new SaveFileDialog();
			sFileDlg.AddExtension = true;
			sFileDlg.DefaultExt = "whm";
			sFileDlg.Filter = "デコラティブメールテンプレートファイル(*.whm)|*.whm";
			if (sFileDlg.ShowDialog(this) == DialogResult.OK) {
				// false overwrites any existing file, and the encoding matches the charset
				// declared in the HTML part header.
				using (StreamWriter sw = new StreamWriter(sFileDlg.FileName, false, System.Text.Encoding.GetEncoding("SHIFT-JIS")))
				{
					sw.Write(fileText.ToString());
					sw.Close();
				}
				MessageBox.Show("ファイルを作成しました");
			}

		}

	}
}
