/*
 * Drives the real application end to end: each test sets the thread cultures, starts Main with a
 * -lang argument and inspects the live form from an Application.Idle callback before the form is
 * closed through its menu. Helpers find controls by name and capture message boxes by polling open
 * forms from a timer while a click waits in the box's modal loop. The tests check
 * culture-dependent labels, default inputs and the formatted fine, driving-time results, input
 * validation with focus, the About box, and how -lang interacts with the current and UI cultures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dcalc.Tests
{
	/// <summary>
	/// Tests run one at a time because they share Application.OpenForms, Application.Idle and the
	/// thread's cultures.
	/// </summary>
	public class MainFormTests
	{
		// Runs the program's own Main with args; once the form is idle, body runs on it,
		// then File > Exit ends Main.
		static void RunMain(string[] args, Action<Form> body)
		{
			Form form = null;
			Exception failure = null;
			EventHandler idle = null;
			idle = delegate
			{
				// The handler removes itself first, so body runs once even though Idle fires again
				// after every batch of messages.
				Application.Idle -= idle;
				form = Application.OpenForms[0];
				// Any failure is captured instead of thrown, so the exit click below still runs
				// and Main's message loop can end.
				try { body(form); }
				catch (Exception e) { failure = e; }
				form.Menu.MenuItems[0].MenuItems[0].PerformClick();
			};
			Application.Idle += idle;
			// Main is non-public and static, so it is reached by reflection; the call blocks until
			// the form closes.
			typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			Assert.NotNull(form);
			if (failure != null)
			{
				// Rethrown only after Main has returned, so a failed assertion surfaces as the
				// test's failure.
				throw failure;
			}
		}

		static void SetCultures(string culture, string uiCulture)
		{
			// Set before each RunMain so every run starts from known cultures.
			Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			Thread.CurrentThread.CurrentUICulture = new CultureInfo(uiCulture);
		}

		static string Text(Form form, string name)
		{
			// Searches nested controls too and takes the first match.
			return form.Controls.Find(name, true)[0].Text;
		}

		// Clicks and returns the caption and text of each message box it shows, closing them.
		static List<string[]> Boxes(Form form, Action click)
		{
			var boxes = new List<string[]>();
			// Ticks are handled on the UI thread while click is blocked in a message box's modal
			// loop, which is how the box is seen at all.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += delegate
			{
				foreach (Form open in Application.OpenForms)
				{
					if (open != form)
					{
						// Reads a private field of the box form by reflection to get the message
						// text.
						var text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
						boxes.Add(new[] { open.Text, (string)text.GetValue(open) });
						open.Close();
						// One box per tick: closing changes OpenForms, so the loop stops before
						// enumerating further.
						return;
					}
				}
			};
			timer.Start();
			click();
			// Stopped once click returns, so later boxes are not collected.
			timer.Stop();
			return boxes;
		}

		[Fact]
		public void StartShowsFineDateLocaleLanguageAndUnitsOfTheCulture()
		{
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:en-US" }, form =>
			{
				Assert.Equal("$500.00", Text(form, "speedingFine"));
				Assert.Equal(new CultureInfo("en-US").NativeName, Text(form, "currentLocale"));
				Assert.Equal("English", Text(form, "currentLanguage"));
				Assert.Equal("in miles", Text(form, "distanceLabel"));
				Assert.Equal("mph", Text(form, "speedLabel"));
				Assert.Equal("100", Text(form, "distanceText"));
				Assert.Equal("55", Text(form, "speedText"));
				Assert.NotEqual("", Text(form, "currentTime"));
			});
			RunMain(new[] { "-lang:fr-FR" }, form =>
			{
				// Compared against the framework's own fr-FR currency formatting rather than a
				// literal string.
				Assert.Equal(500.ToString("C", new CultureInfo("fr-FR")), Text(form, "speedingFine"));
				Assert.Contains("€", Text(form, "speedingFine"));
				Assert.Equal("in kilometres", Text(form, "distanceLabel"));
				Assert.Equal("km/h", Text(form, "speedLabel"));
				Assert.Equal("120", Text(form, "distanceText"));
				Assert.Equal("100", Text(form, "speedText"));
			});
		}

		[Fact]
		public void CalculateShowsDrivingTime()
		{
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:en-US" }, form =>
			{
				var boxes = Boxes(form, ((Button)form.Controls.Find("calculateButton", true)[0]).PerformClick);
				Assert.Single(boxes);
				Assert.Equal("Driving time", boxes[0][0]);
				// 100 miles at 55 mph is 1.818 hours, which is 1 hour and 49.09 minutes.
				Assert.Contains("1 hours and 49 minutes", boxes[0][1]);
			});
		}

		[Theory]
		[InlineData("", "55", "distanceText", " is not a valid distance!")]
		[InlineData("-1", "55", "distanceText", "-1 is not a valid distance!")]
		[InlineData("100", "0", "speedText", "0 is not a valid speed!")]
		[InlineData("100", "fast", "speedText", "fast is not a valid speed!")]
		public void CalculateRejectsBadInputAndFocusesTheField(string distance, string speed, string field, string message)
		{
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:en-US" }, form =>
			{
				form.Controls.Find("distanceText", true)[0].Text = distance;
				form.Controls.Find("speedText", true)[0].Text = speed;
				var button = (Button)form.Controls.Find("calculateButton", true)[0];
				// Focus starts on the button, so the final assertion proves the validation moved
				// it to the bad field.
				form.ActiveControl = button;
				var boxes = Boxes(form, button.PerformClick);
				Assert.Single(boxes);
				Assert.Equal("Error", boxes[0][0]);
				Assert.Equal(message, boxes[0][1]);
				Assert.Equal(field, form.ActiveControl.Name);
			});
		}

		[Fact]
		public void AboutShowsItsBox()
		{
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:en-US" }, form =>
			{
				var boxes = Boxes(form, form.Menu.MenuItems[1].MenuItems[0].PerformClick);
				Assert.Single(boxes);
				Assert.Equal("About Dcalc", boxes[0][0]);
				Assert.Equal("Dcalc is a multilingual application that calculates the average driving time", boxes[0][1]);
			});
		}

		[Fact]
		public void LangArgumentPicksGermanAndItsFormats()
		{
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:de-DE" }, form =>
			{
				Assert.Equal("&Berechnen", Text(form, "calculateButton"));
				Assert.Equal("Deutsch", Text(form, "currentLanguage"));
				Assert.Equal("in Kilometern", Text(form, "distanceLabel"));
				Assert.Equal("120", Text(form, "distanceText"));
				Assert.Equal("100", Text(form, "speedText"));
				Assert.Equal("500,00 €", Text(form, "speedingFine"));
				var boxes = Boxes(form, ((Button)form.Controls.Find("calculateButton", true)[0]).PerformClick);
				Assert.Equal("Fahrzeit", boxes[0][0]);
				// 120 km at 100 km/h is 1.2 hours, which is 1 hour and 12 minutes.
				Assert.Contains("1 Stunden und 12 Minuten", boxes[0][1]);
			});
			// A neutral culture changes the language only.
			SetCultures("en-US", "en-US");
			RunMain(new[] { "-lang:de" }, form =>
			{
				Assert.Equal("Deutsch", Text(form, "currentLanguage"));
				// The fine still follows the en-US culture, giving dollars.
				Assert.Equal("$500.00", Text(form, "speedingFine"));
			});
			// A bare -lang: keeps the UI culture; without the argument the UI follows the culture.
			SetCultures("de-DE", "en-US");
			RunMain(new[] { "-lang:" }, form => Assert.Equal("English", Text(form, "currentLanguage")));
			SetCultures("de-DE", "en-US");
			RunMain(new string[0], form => Assert.Equal("Deutsch", Text(form, "currentLanguage")));
		}
	}
}
