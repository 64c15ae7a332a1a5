// Stand-in for the POS front program's dialogs: each dialog is printed, and the cashier's answer is a
// line read from a TextReader (the console, or a string in tests). An empty answer cancels;
// "card:TEXT" is a card swipe, "barcode:TEXT" a scanned barcode, other text is typed text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace FrontHost;

public class ConsoleViewManager(TextReader input, TextWriter output) : IViewManager
{
	private string? Ask(string title)
	{
		output.Write(title + "\n> ");
		string? answer = input.ReadLine();
		output.WriteLine();
		return string.IsNullOrEmpty(answer) ? null : answer;
	}

	public IInputDialogResult? ShowExtendedKeyboardDialog(string title, string initialText, bool enableCardSlider, int maxLength = int.MaxValue, bool capitalize = false, bool isMultiline = false, bool enableBarcode = false, bool enableTrack2 = false)
	{
		string? answer = Ask(title);
		if (answer == null)
		{
			return null;
		}
		if (answer.StartsWith("card:"))
		{
			return new CardInputDialogResult(answer.Substring("card:".Length));
		}
		if (answer.StartsWith("barcode:"))
		{
			return new BarcodeInputDialogResult(answer.Substring("barcode:".Length));
		}
		return new StringInputDialogResult(answer);
	}

	public int ShowChooserPopup(string title, IReadOnlyList<string> items)
	{
		string answer = Ask(title + string.Concat(items.Select((item, i) => $"\n  {i + 1}. {item}")));
		return int.TryParse(answer, out int number) && number >= 1 && number <= items.Count ? number - 1 : -1;
	}

	public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> caption)
	{
		int index = ShowChooserPopup(title, items.Select(caption).ToList());
		return index < 0 ? default : items[index];
	}

	public void ShowOkPopup(string title, string message) => output.WriteLine($"[{title}] {message}");

	public void ShowErrorPopup(string message) => output.WriteLine("[Ошибка] " + message);
}
