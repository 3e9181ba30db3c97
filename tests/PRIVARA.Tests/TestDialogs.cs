namespace PRIVARA.Tests;

// The program's dialogs and message boxes, answered while a test runs the command that opens them.
static class TestDialogs
{
	/// <summary>Runs <paramref name="open"/>; the first form that <paramref name="match"/> finds while it runs is handed to <paramref name="handle"/>.</summary>
	internal static void WithDialog(Action open, Func<Form, bool> match, Action<Form> handle)
	{
		bool handled = false;
		void OnIdle(object sender, EventArgs e)
		{
			// Later idle events must not hand the form over again.
			if (handled)
				return;
			Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
			if (form is null)
				return;
			handled = true;
			handle(form);
		}
		// The dialog's modal loop raises Idle, so this runs while open() is still blocked.
		Application.Idle += OnIdle;
		try
		{
			open();
		}
		finally
		{
			Application.Idle -= OnIdle;
		}
		Assert.True(handled, "no dialog opened");
	}

	// the program reports by message boxes (a loaded package, a finished run): they are closed as soon as they show
	internal static void ClosingMessageBoxes(Action action)
	{
		using var timer = new System.Windows.Forms.Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			// Copied first, because closing a form removes it from OpenForms mid-enumeration.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				if (form.Modal) form.Close();
		};
		timer.Start();
		action();
	}
}
