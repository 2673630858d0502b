/*
 * Drives FrmStartup through FormDriver as a user would and checks the log text, the captions of
 * the message boxes it answered, the unpacked files and the bytes of the patched image. Each test
 * gets its own temporary folder, which holds the source image and the patched output written
 * beside it. WritePatchableImage builds an entry table that the repacking test reads back
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace FFX2_Toolpack.Tests;

public class FrmStartupTests : IDisposable
{
	private const string Signature = "SLPM_654.78";

	/// <summary>
	/// Expected content of FILE00001.dat after Open ISO, and of its sector in the patched image.
	/// </summary>
	private static readonly byte[] File1 = Encoding.ASCII.GetBytes("Placeholder patch file: the real patch data is not available.\n");

	/// <summary>
	/// xUnit builds a new instance for each test, so no two tests share this folder; Dispose
	/// removes it.
	/// </summary>
	private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ffx2_test_" + Guid.NewGuid())).FullName;

	public void Dispose()
	{
		Directory.Delete(folder, recursive: true);
	}

	[Fact]
	public void StartShowsTheFormAskingForAnImageWithApplyPatchDisabled()
	{
		string log = null;
		bool patchEnabled = true;
		using Timer timer = new Timer { Interval = 50 };
		timer.Tick += delegate
		{
			FrmStartup form = Application.OpenForms.OfType<FrmStartup>().FirstOrDefault(f => f.Visible);
			if (form != null)
			{
				timer.Stop();
				log = FormDriver.FieldOf<Label>(form, "log_text").Text;
				patchEnabled = FormDriver.FieldOf<Button>(form, "btnIsoRepack").Enabled;
				form.Close();
			}
		};
		timer.Start();
		// Main blocks inside Application.Run until the form closes, so the timer must read the
		// label and button before it calls Close.
		typeof(FrmStartup).Assembly.GetType("FFX2_Toolpack.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		Assert.Equal("✓ Please open a valid FFX-2 ISO." + Environment.NewLine, log);
		Assert.False(patchEnabled);
	}

	[Fact]
	public void AboutShowsItsBox()
	{
		using FormDriver driver = new FormDriver();
		driver.Click("btnAbout");
		Assert.Equal(new[] { "About" }, driver.Captions);
	}

	[Fact]
	public void ClosingDeletesTheTemporaryFolderButNotWhileBusy()
	{
		using FormDriver driver = new FormDriver();
		Assert.True(Directory.Exists(driver.ReplaceFolder));
		// Disabling the form marks it busy, so the close is refused with a message box and the
		// folder stays.
		driver.Call("set_enabled", false);
		driver.Form.Close();
		Assert.Equal(new[] { "Operation in progress." }, driver.Captions);
		Assert.True(driver.Form.Visible);
		Assert.True(Directory.Exists(driver.ReplaceFolder));
		driver.Call("set_enabled", true);
		driver.Form.Close();
		Assert.False(Directory.Exists(driver.ReplaceFolder));
	}

	[Fact]
	public void OpenIsoUnpacksThePatchDataFromASignedImage()
	{
		using FormDriver driver = new FormDriver();
		// The image only has to reach past the signature offset; Open ISO unpacks its patch data
		// without reading any entry table.
		driver.FileName = FormDriver.WriteImage(folder, Signature, new byte[534657 + 4096]);
		driver.Click("btnOpenISO");
		Assert.EndsWith("✓ Ready to patch." + Environment.NewLine, driver.Log);
		Assert.True(driver.PatchEnabled);
		Assert.Equal(File1, File.ReadAllBytes(Path.Combine(driver.ReplaceFolder, "FILE00001.dat")));
		Assert.Equal(new byte[] { 1, 0, 16, 0, 0, 0, 0x11, 0x22 }, File.ReadAllBytes(Path.Combine(driver.ReplaceFolder, "FILE00002.dat")));
		Assert.Empty(driver.Captions);
	}

	[Fact]
	public void OpenIsoRefusesAnImageWithAnotherSignature()
	{
		using FormDriver driver = new FormDriver();
		driver.FileName = FormDriver.WriteImage(folder, "SLUS_123.45", new byte[534657 + 4096]);
		driver.Click("btnOpenISO");
		Assert.Contains("✗ Validation Failed.", driver.Log);
		Assert.Equal(new[] { "Invalid ISO File" }, driver.Captions);
		Assert.False(driver.PatchEnabled);
		// A refused image unpacks nothing into the replace folder.
		Assert.Empty(Directory.GetFiles(driver.ReplaceFolder));
	}

	// Entries 0 to 17 from sector 345, each filled with the byte i + 10: entry 1 two sectors, the
	// others one; entry 2 (flag 1, type 7) and entry 3 (flag 1, type 5, data 1 and the
	// uncompressed size 3000) are compressed; entry 4 has 128 bytes of padding (type 16).
	private string WritePatchableImage()
	{
		// Eighteen entries from sector 345, with entry 1 taking two sectors, use 19 sectors after
		// sector 345.
		byte[] image = new byte[(345 + 19) * 2048];
		int sector = 345;
		for (int i = 0; i < 18; i++)
		{
			int flag = i == 2 || i == 3 ? 1 : 0;
			int type = i == 2 ? 7 : i == 3 ? 5 : i == 4 ? 16 : 0;
			// Each table slot is a little-endian uint: sector in the low bits, flag at bit 22,
			// type from bit 24.
			BitConverter.GetBytes((uint)(sector | flag << 22 | type << 24)).CopyTo(image, 573440 + i * 4);
			int length = i == 1 ? 4096 : 2048;
			for (int k = 0; k < length; k++)
			{
				image[sector * 2048 + k] = (byte)(i + 10);
			}
			sector += length / 2048;
		}
		// Entries 0 to 2 take sectors 345 to 348, so entry 3 starts at sector 349; its data byte
		// and uncompressed size 3000 go there.
		image[349 * 2048] = 1;
		BitConverter.GetBytes(3000).CopyTo(image, 349 * 2048 + 1);
		return FormDriver.WriteImage(folder, Signature, image);
	}

	[Fact]
	public void ApplyPatchWritesThePatchedImageBesideTheSource()
	{
		using FormDriver driver = new FormDriver();
		driver.FileName = WritePatchableImage();
		driver.Click("btnOpenISO");
		driver.Click("btnIsoRepack");
		Assert.Equal(new[] { "Success" }, driver.Captions);
		byte[] output = File.ReadAllBytes(Path.Combine(folder, "ffx2_int_english_patched_v4.iso"));
		// Both replacements fit one sector, so every entry from 2 on moves back one sector.
		Assert.Equal(363 * 2048, output.Length);
		uint Lba(int i) => BitConverter.ToUInt32(output, 573440 + i * 4);
		// FILE00001.dat, 62 plain bytes: type (2048 - 62) / 8 = 248 rounded, flag 0.
		Assert.Equal(346u | 248u << 24, Lba(1));
		// FILE00002.dat is compressed: flag 1, the old type 7 kept.
		Assert.Equal(347u | 1u << 22 | 7u << 24, Lba(2));
		// Entry 16 was at sector 362 (346 + 16) and moves back one.
		Assert.Equal(361u, Lba(16));
		// Slot 18 lies past the last entry and stays zero.
		Assert.Equal(0u, Lba(18));
		Assert.Equal(File1, output.Skip(346 * 2048).Take(File1.Length));
		Assert.Equal(new byte[] { 1, 0, 16, 0, 0 }, output.Skip(347 * 2048).Take(5));
		// Entry 16's data moved intact: every byte is still 16 + 10.
		Assert.All(output.Skip(361 * 2048).Take(2048), b => Assert.Equal(26, b));
		// The size table sits in entry 15, now at sector 360: 3 bytes an entry, in 8-byte units.
		int Size(int i) => output[360 * 2048 + i * 3] | output[360 * 2048 + i * 3 + 1] << 8 | output[360 * 2048 + i * 3 + 2] << 16;
		// Entry 0 is a full 2048-byte sector, 256 units.
		Assert.Equal(256, Size(0));
		// The 62 bytes of FILE00001.dat count as 8 units.
		Assert.Equal(8, Size(1));
		Assert.Equal(4096 / 8, Size(2));
		Assert.Equal(3000 / 8, Size(3));
		// Entry 4's 128 bytes of padding are left out of its size.
		Assert.Equal((2048 - 128) / 8, Size(4));
		Assert.Equal(5651, Size(15));
		Assert.Equal(new byte[] { 0x6B, 1, 0, 0, 0, 0, 1, 0x6B }, output.Skip(32848).Take(8));
	}

	[Fact]
	public void ApplyPatchRefusesWhenTheSourceImageIsGone()
	{
		using FormDriver driver = new FormDriver();
		driver.FileName = WritePatchableImage();
		driver.Click("btnOpenISO");
		// Open ISO has already succeeded, so only Apply Patch meets the missing file and writes no
		// output.
		File.Delete(driver.FileName);
		driver.Click("btnIsoRepack");
		Assert.Equal(new[] { "File not found" }, driver.Captions);
		Assert.False(File.Exists(Path.Combine(folder, "ffx2_int_english_patched_v4.iso")));
	}

	[Fact]
	public void ApplyPatchThatCannotWriteTheOutputReportsItAndFreesTheForm()
	{
		using FormDriver driver = new FormDriver();
		driver.FileName = WritePatchableImage();
		driver.Click("btnOpenISO");
		// A folder with the output's name makes the write fail.
		Directory.CreateDirectory(Path.Combine(folder, "ffx2_int_english_patched_v4.iso"));
		driver.Click("btnIsoRepack");
		// The failure shows two boxes, and the form must become usable again, with the busy flag
		// cleared.
		Assert.Equal(new[] { "Repackaging Error", "Error" }, driver.Captions);
		Assert.True(driver.PatchEnabled);
		Assert.False(driver.Field<bool>("isBusy"));
	}
}
