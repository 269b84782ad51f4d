using System.Windows.Forms;

using DevExpress.LookAndFeel;

namespace GALRANIA.Common
{
	static class SupraMessageBox
	{
		/// <summary>
		/// Asks a Yes/No question and returns the answer.
		/// </summary>
		internal static DialogResult Show(UserLookAndFeel lookAndFeel, string text, string caption)
		{
			return MessageBox.Show(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		}
	}
}
