using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FFX2_Toolpack.Tests;

// Shows a FrmStartup, calls its private handlers as a click does, and answers its modal dialogs
// from a Windows Forms timer: the file dialog with FileName, each message box with OK, keeping
// the message boxes' captions.
internal sealed class FormDriver : IDisposable
{
	public readonly FrmStartup Form = new FrmStartup();

	public readonly List<string> Captions = new List<string>();

	public string FileName;

	private readonly Timer timer = new Timer { Interval = 50 };

	private readonly HashSet<Form> answered = new HashSet<Form>();

	public FormDriver()
	{
		timer.Tick += Answer;
		timer.Start();
		Form.Show();
	}

	public string Log => Field<Label>("log_text").Text;

	public bool PatchEnabled => Field<Button>("btnIsoRepack").Enabled;

	public string ReplaceFolder => Field<string>("sPathReplace");

	public T Field<T>(string name)
	{
		return FieldOf<T>(Form, name);
	}

	public static T FieldOf<T>(FrmStartup form, string name)
	{
		return (T)typeof(FrmStartup).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	public void Call(string name, params object[] args)
	{
		typeof(FrmStartup).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
	}

	public void Click(string button)
	{
		Call(button + "_Click", Field<Button>(button), EventArgs.Empty);
	}

	private void Answer(object sender, EventArgs e)
	{
		foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && answered.Add(f)).ToList())
		{
			List<Control> controls = Controls(dialog).ToList();
			if (controls.OfType<Button>().Any(b => b.Text == "Open"))
			{
				controls.OfType<ComboBox>().First(c => c.Text == "").Text = FileName;
				controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
			}
			else
			{
				Captions.Add(dialog.Text);
				controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
			}
		}
	}

	private static IEnumerable<Control> Controls(Control parent)
	{
		return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
	}

	public void Dispose()
	{
		Form.Close();
		timer.Dispose();
		Form.Dispose();
	}

	// Writes image as source.iso in folder, with signature at the offset that Open ISO checks.
	public static string WriteImage(string folder, string signature, byte[] image)
	{
		Array.Copy(System.Text.Encoding.ASCII.GetBytes(signature), 0, image, 534657, signature.Length);
		string path = Path.Combine(folder, "source.iso");
		File.WriteAllBytes(path, image);
		return path;
	}
}
