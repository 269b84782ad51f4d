/*
 * Converts text between a stored form and an editable form, and builds popup menus that insert
 * tags into a text box. In the stored form, literal text sits inside double quotes and tags such
 * as <Name> sit outside them. Evaluate and Tags split the text on quotes, so even fragments are
 * literal and odd fragments are tags. Localize replaces each tag with the option's ShowValue or
 * Value for editing, and Normalize turns those values back into quoted tags. Subclasses supply the
 * option list, a label, the path syntax, and tag resolution through OptionValue.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;

namespace GALRANIA.Common
{
	/// <summary>
	/// One insertable option. Menu and SubMenu group its button, Tag is the stored form, and Value
	/// and ShowValue are the editable forms. Id is -1 when the option is kept out of menu
	/// numbering.
	/// </summary>
	class EvaluateOption
	{
		internal string Menu;
		internal string SubMenu;
		internal string Text;
		internal string Help;
		internal string Tag;
		internal string Value;
		internal int Id;
		internal string ShowValue;

		/// <summary>
		/// A true id flag sets Id to 0, which lets UpdateMenu number the option. A false flag sets
		/// -1, which keeps the option off the menu.
		/// </summary>
		internal EvaluateOption(string menu, string subMenu, string text, string value, string help, string tag, bool id)
		{
			Menu = menu;
			SubMenu = subMenu;
			Text = text;
			Value = value;
			Help = help;
			Tag = tag;
			Id = id ? 0 : -1;
			ShowValue = string.Empty;
		}

		internal EvaluateOption(string menu, string subMenu, string text, string value, string help, string tag)
			: this(menu, subMenu, text, value, help, tag, false)
		{
			// NOP
		}

		/// <summary>
		/// Id and ShowValue are copied after the chained constructor has reset them, so the copy
		/// keeps the numbering and display text of the source.
		/// </summary>
		internal EvaluateOption(EvaluateOption option, string value)
			: this(
				option.Menu,
				option.SubMenu,
				option.Text,
				value,
				option.Help,
				option.Tag)
		{
			Id = option.Id;
			ShowValue = option.ShowValue;
		}

		/// <summary>
		/// For index-value tags, the caption is the list entry at offset Id - firstIndexFieldId.
		/// For example, with firstIndexFieldId 3 and two entries, Ids 3 and 4 get entries 0 and 1,
		/// while Id 5 gets an empty caption and no button. When the entry is empty, the caption
		/// falls back to Text.
		/// </summary>
		internal string Caption(int firstIndexFieldId, List<string> indexFieldValues)
		{
			if (Tag.StartsWith("<IndexValue") || Tag.StartsWith("<çàùexValue"))
			{
				if (firstIndexFieldId + indexFieldValues.Count <= Id)
				{
					return string.Empty;
				}

				string indexFieldValue = Utilities.GetValue(indexFieldValues, Id - firstIndexFieldId);
				if (!string.IsNullOrEmpty(indexFieldValue))
				{
					return indexFieldValue;
				}
			}

			return Text;
		}

		internal void UpdateShow(List<string> indexFieldNames)
		{
			if (Tag.StartsWith("<IndexValue") || Tag.StartsWith("<çàùexValue"))
			{
				ShowValue = string.Empty;
				// Both tag prefixes are 11 characters, so the substring keeps the number before
				// the closing '>'. For example, "<IndexValue2>" with names ["Id","Date"] gives
				// ShowValue "{@Date}". Numbers outside 1..Count leave ShowValue empty, and a
				// non-numeric middle part makes Convert throw.
				int indexFieldIndex = Convert.ToInt32(Tag.Substring(11, Tag.Length - 12));
				if ((0 < indexFieldIndex) && (indexFieldIndex <= indexFieldNames.Count))
				{
					ShowValue = string.Format("{{@{0}}}", indexFieldNames[indexFieldIndex - 1]);
				}
				
			}
		}
	}

	abstract class EvaluateText
	{
		internal enum Syntax
		{
			Text,
			WindowsPath,
			UnixPath,
		};

		internal abstract string Label();
		internal abstract EvaluateOption[] Options();
		internal abstract Syntax SyntaxCheck();
		internal abstract string OptionValue(string tag, bool allowAllFields);

		internal void UpdateMenu(PopupMenu menu, ItemClickEventHandler clickHandler)
		{
			UpdateMenu(menu, clickHandler, new List<string>());
		}

		/// <summary>
		/// When a menu is supplied, every tagged option is first checked to resolve with
		/// allowAllFields set. Then options are numbered and added as buttons. Each button's Tag
		/// holds a copy of the option whose value has path separators converted.
		/// </summary>
		internal void UpdateMenu(PopupMenu menu, ItemClickEventHandler clickHandler, List<string> indexFieldNames)
		{
			if (menu != null)
			{
				foreach (EvaluateOption option in Options())
				{
					if (!string.IsNullOrEmpty(option.Tag))
					{
						if (null == OptionValue(option.Tag, true))
						{
							throw new Exception(string.Format("Setup menu {0}: option {1} can't be evaluated", Label(), option.Tag));
						}
					}
				}
			}

			Syntax syntaxCheck = SyntaxCheck();
			BarSubItem[] barSubItem = new BarSubItem[2];

			int id = 0;
			bool radioGroup = false;
			int firstIndexFieldId = -1;
			foreach (EvaluateOption option in Options())
			{
				// Unnumbered options are skipped, and an untagged one marks the next added button
				// or submenu to begin a new group.
				if (0 > option.Id)
				{
					if (string.IsNullOrEmpty(option.Tag))
					{
						radioGroup = true;
					}
				}
				else if (("\\" != option.Value) || (syntaxCheck != Syntax.Text))
				{
					// Numbering counts only options that are not skipped, so Ids are consecutive
					// in list order. An option whose Value is a single backslash is skipped under
					// Text syntax.
					option.Id = id++;
					option.UpdateShow(indexFieldNames);
					if (("<IndexValue1>" == option.Tag) || ("<çàùexValue1>" == option.Tag))
					{
						firstIndexFieldId = option.Id;
					}

					string caption = option.Caption(firstIndexFieldId, indexFieldNames);
					string value = option.Value;
					switch (syntaxCheck)
					{
						case Syntax.WindowsPath:
							caption = caption.Replace('/', '\\');
						value = value.Replace('/', '\\');
							break;
						case Syntax.UnixPath:
							caption = caption.Replace('\\', '/');
						value = value.Replace('\\', '/');
							break;
					}

					// Empty captions, such as index fields beyond the supplied names, produce no
					// button, but they still consume an Id.
					if (menu != null && clickHandler != null && !string.IsNullOrEmpty(caption))
					{
						BarButtonItem buttonItem = new BarButtonItem(menu.Manager, caption);
						buttonItem.Id = option.Id;
						buttonItem.Tag = new EvaluateOption(option, value);
						buttonItem.ItemClick += clickHandler;

						if (string.IsNullOrEmpty(option.Menu))
						{
							menu.ItemLinks.Add(buttonItem, radioGroup);
						}
						else
						{
							// Submenus are reused only while consecutive options share the same
							// Menu or SubMenu caption. A later option with a repeated caption gets
							// a new submenu, and a change of top menu also resets the nested
							// submenu.
							if ((null == barSubItem[0]) || (barSubItem[0].Caption != option.Menu))
							{
								barSubItem[0] = new BarSubItem(menu.Manager, option.Menu);
								barSubItem[1] = null;
								menu.ItemLinks.Add(barSubItem[0], radioGroup);
							}
							if (string.IsNullOrEmpty(option.SubMenu))
							{
								barSubItem[0].ItemLinks.Add(buttonItem);
							}
							else
							{
								if ((null == barSubItem[1]) || (barSubItem[1].Caption != option.SubMenu))
								{
									barSubItem[1] = new BarSubItem(menu.Manager, option.SubMenu);
									barSubItem[0].ItemLinks.Add(barSubItem[1]);
								}
								barSubItem[1].ItemLinks.Add(buttonItem);
							}
						}
					}

					radioGroup = false;
				}
			}
		}

		/// <summary>
		/// The text is wrapped in quotes, "" pairs are removed, and an empty literal is inserted
		/// between adjacent tags. For example, stored text `"C:\"&lt;T&gt;"\x"` becomes
		/// `C:\"&lt;T&gt;"\x`, which splits into "C:\", "&lt;T&gt;" and "\x", and the middle
		/// fragment is resolved through OptionValue.
		/// </summary>
		protected string Evaluate(string text)
		{
			string evaluatedText = string.Empty;
			if (0 < text.Length)
			{
				string[] evaluateFragment = string.Format("\"{0}\"", text).Replace("\"\"", "").Replace("><", ">\"\"<").Split('"');
				bool evaluate = false;
				foreach (string tag in evaluateFragment)
				{
					if (evaluate)
					{
						string result = OptionValue(tag);
						if (null == result)
						{
							throw new Exception();
						}
						evaluatedText += result;
					}
					else
					{
						evaluatedText += tag;
					}

					evaluate = !evaluate;
				}

				// The fragment count must be odd, meaning text and tags alternate and end on text;
				// an unbalanced quote fails here.
				if (!evaluate)
				{
					throw new Exception();
				}

				switch (SyntaxCheck())
				{
					// For path syntaxes the result is trimmed and its separators are unified. A
					// trailing separator is rejected.
					case Syntax.WindowsPath:
						evaluatedText = evaluatedText.Trim();
						evaluatedText = evaluatedText.Replace('/', '\\');
						if (evaluatedText.EndsWith("\\"))
						{
							throw new Exception();
						}
						break;
					case Syntax.UnixPath:
						evaluatedText = evaluatedText.Trim();
						evaluatedText = evaluatedText.Replace('\\', '/');
						if (evaluatedText.EndsWith("/"))
						{
							throw new Exception();
						}
						break;
				}
			}
			return evaluatedText;
		}

		/// <summary>
		/// Stored quotes are dropped and &lt;Quote&gt; is restored to a literal quote. When
		/// ShowValue is set it replaces the tag first, so the following Value replacement finds
		/// nothing for that option.
		/// </summary>
		internal string Localize(string text)
		{
			string localizedText = text.Replace("\"", "").Replace("<Quote>", "\"");
			foreach (EvaluateOption option in Options())
			{
				if (!string.IsNullOrEmpty(option.Tag))
				{
					if (!string.IsNullOrEmpty(option.ShowValue))
					{
						localizedText = localizedText.Replace(option.Tag, option.ShowValue);
					}

					localizedText = localizedText.Replace(option.Tag, option.Value);
				}
			}
			switch (SyntaxCheck())
			{
				case Syntax.WindowsPath:
					return localizedText.Replace('/', '\\');
				case Syntax.UnixPath:
					return localizedText.Replace('\\', '/');
				default:
					return localizedText;
			}
		}

		/// <summary>
		/// Reverses Localize. Any double quote in the input throws. Options are replaced from last
		/// to first, with ShowValue before Value.
		/// </summary>
		internal string Normalize(string localizedText)
		{
			if (string.IsNullOrEmpty(localizedText))
			{
				return string.Empty;
			}

			if (-1 != localizedText.IndexOf('"'))
			{
				throw new Exception();
			}

			string normalizedText = localizedText;
			normalizedText = normalizedText.Replace("\"", "\"<Quote>\"");
			int tagIndex = Options().Length;
			while (0 <= --tagIndex)
			{
				EvaluateOption option = Options()[tagIndex];
				if (!string.IsNullOrEmpty(option.Tag))
				{
					if (!string.IsNullOrEmpty(option.ShowValue))
					{
						normalizedText = normalizedText.Replace(option.ShowValue, string.Format("\"{0}\"", option.Tag));
					}

					normalizedText = normalizedText.Replace(option.Value, string.Format("\"{0}\"", option.Tag));
				}
			}
			// A leading "{...}" display value becomes a bare tag without an opening quote;
			// otherwise an opening quote is added. The end of the text is handled the same way.
			if (localizedText.StartsWith("{") && normalizedText.StartsWith("\"<"))
			{
				normalizedText = normalizedText.Substring(1);
			}
			else
			{
				normalizedText = "\"" + normalizedText;
			}
			if (localizedText.EndsWith("}") && normalizedText.EndsWith(">\""))
			{
				normalizedText = normalizedText.Substring(0, normalizedText.Length - 1);
			}
			else
			{
				normalizedText += "\"";
			}
			// Removes the empty literal between adjacent tags, which Evaluate and Tags put back. A
			// remaining '{' means an unrecognized display placeholder, so the text is rejected.
			normalizedText = normalizedText.Replace(">\"\"<", "><");
			if (normalizedText.Contains("{"))
			{
				throw new Exception();
			}

			return normalizedText;
		}

		/// <summary>
		/// Uses the same split as Evaluate but only collects the odd, tag-position fragments,
		/// without resolving them.
		/// </summary>
		internal string[] Tags(string text)
		{
			List<string> tagList = new List<string>();
			if (0 < text.Length)
			{
				string[] fragments = string.Format("\"{0}\"", text).Replace("\"\"", "").Replace("><", ">\"\"<").Split('"');
				bool parseTag = false;
				foreach (string fragment in fragments)
				{
					if (parseTag)
					{
						tagList.Add(fragment);
					}

					parseTag = !parseTag;
				}
			}
			return tagList.ToArray();
		}

		/// <summary>
		/// Inserts the button option's ShowValue, or its Value when ShowValue is empty, at the
		/// selection. When both are empty, the whole text is cleared.
		/// </summary>
		internal static void UpdateText(TextEdit textControl, BarItem button)
		{
			string optionText = ((EvaluateOption)button.Tag).ShowValue;
			if (string.IsNullOrEmpty(optionText))
			{
				optionText = ((EvaluateOption)button.Tag).Value;
			}

			if (string.IsNullOrEmpty(optionText))
			{
				textControl.Text = string.Empty;
			}
			else
			{
				textControl.SelectedText = optionText;
			}
		}

		/// <summary>
		/// Shows the option's Help only for a link inside a menu whose item carries an option;
		/// otherwise the current hint is hidden.
		/// </summary>
		internal static void ToolTip(BarManager barManager, BarItemLink buttonLink)
		{
			string helpText = (null == buttonLink) || (!buttonLink.IsLinkInMenu) || (null == buttonLink.Item.Tag) ? string.Empty : ((EvaluateOption)buttonLink.Item.Tag).Help;
			if (string.IsNullOrEmpty(helpText))
			{
				barManager.GetToolTipController().HideHint();
			}
			else
			{
				ToolTipControllerShowEventArgs args = new ToolTipControllerShowEventArgs();
				args.ToolTipLocation = ToolTipLocation.RightBottom;
				args.SuperTip = new SuperToolTip();
				args.SuperTip.Items.Add(helpText);
				barManager.GetToolTipController().ShowHint(args);
			}
		}

		/// <summary>
		/// Without allowAllFields, a null list or an index at or past Count throws before the
		/// lookup.
		/// </summary>
		internal static string GetValue(IList<string> indexFieldValues, int indexFieldIndex, bool allowAllFields)
		{
			if (!allowAllFields)
			{
				if ((null == indexFieldValues) || (indexFieldIndex >= indexFieldValues.Count))
				{
					throw new Exception();
				}
			}
			return Utilities.GetValue(indexFieldValues, indexFieldIndex);
		}

		/// <summary>
		/// Resolves &lt;Quote&gt; to a literal quote, and any other tag with allowAllFields false.
		/// Evaluate treats a null result as an unknown tag and throws.
		/// </summary>
		internal string OptionValue(string tag)
		{
			if ("<Quote>" == tag)
			{
				return "\"";
			}
			return OptionValue(tag, false);
		}
	}
}
