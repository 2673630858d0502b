/*
 * Turns a source ISO into a patched copy using replacement files carried inside the program. Open
 * ISO checks a fixed-offset signature, then decompresses an embedded LZMA resource and unpacks its
 * container into a private temp folder as FILEnnnnn.dat files. Apply Patch copies three fixed
 * regions out of the source, parses the 4-byte LBA entries into parallel offset/size/type/flag
 * arrays and snapshots them into the OLD_ arrays. It then lays every file out again from ofsStart,
 * rebuilds the size table as a replacement file, and writes headers, new table and file data into
 * a second ISO before fixing the PVD sector count. The temp folder is deleted when the form
 * closes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
namespace FFX2_Toolpack;

public class FrmStartup : Form
{
	private int ofsISOHeader;

	private int ofsLBA;

	private int ofsLBADIR;

	private int szISOHeader;

	private int szLBA;

	private int szLBADIR;

	/// <summary>
	/// First byte of relocated file data, derived in the constructor; GenerateNewLBA places entry 0
	/// here.
	/// </summary>
	private long ofsStart;

	/// <summary>
	/// Capacity of the LBA region in 4-byte entries; numLBA is how many entries ReadLBA actually
	/// parsed.
	/// </summary>
	private int maxLBA;

	private int numLBA;

	private uint[] LBA_Data;

	private uint[] LBA_Data_new;

	private long[] LBA_Offset;

	private long[] LBA_Size;

	private int[] LBA_Type;

	private int[] LBA_Flag;

	/// <summary>
	/// Snapshot of the source layout, taken before GenerateNewLBA overwrites LBA_Offset, so
	/// unreplaced data can still be read from its old position.
	/// </summary>
	private long[] OLD_LBA_Offset;

	private long[] OLD_LBA_Size;

	private int[] OLD_LBA_Type;

	private int[] OLD_LBA_Flag;

	/// <summary>
	/// Set while set_enabled(false) is in force; FormClosing and WndProc check it to block closing
	/// and dragging during a run.
	/// </summary>
	private bool isBusy;

	private int PVD_SECTOR_COUNT_OFFSET;

	private const int WM_NCLBUTTONDOWN = 161;

	private const int HT_CAPTION = 2;

	private IContainer components;

	private GroupBox group_box2;

	private Button btnIsoRepack;

	private Button btnAbout;

	private ProgressBar pbISO;

	private Label lblProgress;

	private Panel log_frame;

	private VScrollBar log_scroll;

	private Label log_text;

	private Button btnOpenISO;

	public FrmStartup()
	{
		sRoot = "";
		sPathISO = "";
		sPathISO2 = "";
		sPathReplace = "";
		sISOHeader = "";
		sLBA = "";
		sLBAPatch = "";
		sLBADIR = "";
		sSZTBL = "";
		sSZTBLNew = "";
		InitializeComponent();
		FormClosing += FrmStartup_FormClosing;
		sRoot = AppDomain.CurrentDomain.BaseDirectory;
		// A GUID makes the folder unique, so two running instances do not share or delete each
		// other's replacement files.
		string replaceFolder = Path.Combine(Path.GetTempPath(), "FFX_Tool_Replace_" + Guid.NewGuid()) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(replaceFolder).Attributes |= FileAttributes.Hidden;
		sPathReplace = replaceFolder;
		ofsISOHeader = 0;
		// Regions of the source ISO: the header spans 0 to 573440, the LBA table is 704512 -
		// 573440 = 131072 bytes, and the directory is one 2048-byte sector.
		ofsLBA = 573440;
		ofsLBADIR = 704512;
		PVD_SECTOR_COUNT_OFFSET = 32848;
		szISOHeader = ofsLBA - ofsISOHeader;
		szLBA = ofsLBADIR - ofsLBA;
		szLBADIR = 2048;
		// 704512 + 2048 = 706560, which is sector 345; relocated files start right after the
		// directory sector.
		ofsStart = ofsLBADIR + szLBADIR;
		sISOHeader = Path.Combine(sPathReplace, "iso_header.dat");
		sLBA = Path.Combine(sPathReplace, "cdrom.mdg");
		sLBAPatch = Path.Combine(sPathReplace, "cdrom_patched.mdg");
		sLBADIR = Path.Combine(sPathReplace, "cdrom.fid");
		// Both paths are FILE00015.dat in the replace folder, so the generated size table goes
		// into the ISO as the replacement for entry 15.
		sSZTBL = Path.Combine(sPathReplace, "FILE00015.dat");
		sSZTBLNew = Path.Combine(sPathReplace, "FILE00015.dat");
		// 131072 / 4 = 32768 entries; the arrays get one spare slot beyond that.
		maxLBA = szLBA / 4;
		numLBA = 0;
		LBA_Data = new uint[maxLBA + 1];
		LBA_Data_new = new uint[maxLBA + 1];
		LBA_Offset = new long[maxLBA + 1];
		LBA_Size = new long[maxLBA + 1];
		LBA_Type = new int[maxLBA + 1];
		LBA_Flag = new int[maxLBA + 1];
		OLD_LBA_Offset = new long[maxLBA + 1];
		OLD_LBA_Size = new long[maxLBA + 1];
		OLD_LBA_Type = new int[maxLBA + 1];
		OLD_LBA_Flag = new int[maxLBA + 1];
		_add_to_log("✓ Please open a valid FFX-2 ISO.");
	}

	private string sRoot;

	private string sPathISO;

	private string sPathISO2;

	private string sPathReplace;

	private string sISOHeader;

	private string sLBA;

	private string sLBAPatch;

	private string sLBADIR;

	private string sSZTBL;

	private string sSZTBLNew;

	/// <summary>
	/// Cuts the name at the first NUL byte, or uses the whole array if there is none. Code page
	/// 1252 can throw where it is not available, for example on .NET Core without a registered
	/// code-page provider, so it falls back to Latin-1.
	/// </summary>
	private string DecodeCp1252String(byte[] bytes)
	{
		int length = Array.IndexOf(bytes, (byte)0);
		if (length == -1)
		{
			length = bytes.Length;
		}
		try
		{
			return Encoding.GetEncoding(1252).GetString(bytes, 0, length);
		}
		catch
		{
			return Encoding.GetEncoding("iso-8859-1").GetString(bytes, 0, length);
		}
	}

	/// <summary>
	/// Container layout: an 8-byte header with a six-byte magic and a zero at byte 7, then a uint32
	/// count and a uint32 table offset. Each table record is 32 bytes: data offset, data size, 8
	/// skipped bytes and a 16-byte name. Each record's data is written to outputDir under its name.
	/// </summary>
	private void Parse999Container(Stream stream, string outputDir)
	{
		using BinaryReader binaryReader = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
		byte[] header = binaryReader.ReadBytes(8);
		if (Encoding.ASCII.GetString(header, 0, 6) != "OBTETO" || header[7] != 0)
		{
			throw new Exception("Invalid container.");
		}
		uint fileCount = binaryReader.ReadUInt32();
		uint tableOffset = binaryReader.ReadUInt32();
		_add_to_log($"✓ Files Found: {fileCount} Files...");
		binaryReader.BaseStream.Seek(tableOffset, SeekOrigin.Begin);
		for (int i = 0; i < fileCount; i++)
		{
			uint dataOffset = binaryReader.ReadUInt32();
			uint dataSize = binaryReader.ReadUInt32();
			binaryReader.ReadBytes(8);
			byte[] nameBytes = binaryReader.ReadBytes(16);
			string fileName = DecodeCp1252String(nameBytes);
			if (string.IsNullOrEmpty(fileName))
			{
				// Nameless entries get a 1-based numbered fallback name. It does not match
				// FILEnnnnn.dat, so the patch loops never pick such a file up.
				fileName = $"arquivo_sem_nome_{i + 1}.dat";
			}
			// Saves the table position so the reader can jump to the data and then come back for
			// the next record.
			long position = binaryReader.BaseStream.Position;
			binaryReader.BaseStream.Seek(dataOffset, SeekOrigin.Begin);
			byte[] data = binaryReader.ReadBytes((int)dataSize);
			File.WriteAllBytes(Path.Combine(outputDir, fileName), data);
			binaryReader.BaseStream.Seek(position, SeekOrigin.Begin);
		}
	}

	/// <summary>
	/// The resource holds a classic .lzma stream: 5 property bytes, an 8-byte little-endian
	/// uncompressed size, then the compressed data. It is fully inflated into memory before
	/// parsing. A missing resource only logs a warning and returns normally, so the caller still
	/// enables patching.
	/// </summary>
	private void ExtractEmbeddedResources(string outputDir)
	{
		try
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string resourceName = assembly.GetManifestResourceNames().FirstOrDefault((string r) => r.EndsWith("patch_data.999"));
			if (string.IsNullOrEmpty(resourceName))
			{
				_add_to_log("WARNING: Patch not found.");
				return;
			}
			using Stream stream = assembly.GetManifestResourceStream(resourceName);
			using MemoryStream memoryStream = new MemoryStream();
			byte[] properties = new byte[5];
			if (stream.Read(properties, 0, 5) != 5)
			{
				throw new Exception("Input .lzma is too short");
			}
			byte[] sizeBytes = new byte[8];
			if (stream.Read(sizeBytes, 0, 8) != 8)
			{
				throw new Exception("Input .lzma is too short");
			}
			long outSize = BitConverter.ToInt64(sizeBytes, 0);
			LzmaSimple.Decompress(stream, memoryStream, outSize, properties);
			memoryStream.Seek(0L, SeekOrigin.Begin);
			Parse999Container(memoryStream, outputDir);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error Checking: " + ex.Message, "Check Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			// Rethrown after the dialog so btnOpenISO_Click can log the failure and clear
			// sPathISO.
			throw;
		}
	}

	private void _add_to_log(string message)
	{
		log_text.Text = log_text.Text + message + Environment.NewLine;
		// Layout has to run first so the auto-sized label reports its new height before the panel
		// scrolls to the bottom.
		log_frame.PerformLayout();
		log_frame.AutoScrollPosition = new Point(0, log_text.DisplayRectangle.Height);
	}

	private void _update_progress_label(string message)
	{
		lblProgress.Text = message;
		// All work runs on the UI thread, so pumping messages here is what lets the label and
		// progress bar repaint mid-run.
		Application.DoEvents();
	}

	private void _clear_log()
	{
		log_text.Text = "";
	}

	/// <summary>
	/// Disabling always greys out Apply Patch. Enabling turns it back on only when a validated ISO
	/// path is still set, because failed opens clear sPathISO.
	/// </summary>
	private void set_enabled(bool enabled)
	{
		btnOpenISO.Enabled = enabled;
		if (!enabled)
		{
			btnIsoRepack.Enabled = false;
		}
		else if (!string.IsNullOrEmpty(sPathISO))
		{
			btnIsoRepack.Enabled = true;
		}
		btnAbout.Enabled = enabled;
		isBusy = !enabled;
	}

	private void GroupBox1_Enter(object sender, EventArgs e)
	{
	}

	private void Label1_Click(object sender, EventArgs e)
	{
	}

	/// <summary>
	/// Runs in two phases. A failure in the read phase or the write phase shows a message,
	/// re-enables the buttons and returns. The replacement files must already have been extracted
	/// by btnOpenISO_Click.
	/// </summary>
	private void btnIsoRepack_Click(object sender, EventArgs e)
	{
		if (string.IsNullOrEmpty(sPathISO) || !File.Exists(sPathISO))
		{
			MessageBox.Show(this, "The Source ISO could not be found!\nPlease use 'Open ISO' first.", "File not found", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		set_enabled(enabled: false);
		_clear_log();
		_add_to_log("✓ Starting Patch Process...");
		_add_to_log("✓ Reading Source ISO Structure...");
		try
		{
			ExtractFile(sPathISO, sISOHeader, ofsISOHeader, szISOHeader);
			ExtractFile(sPathISO, sLBA, ofsLBA, szLBA);
			ExtractFile(sPathISO, sLBADIR, ofsLBADIR, szLBADIR);
			ReadLBA(sLBA);
			// Copies the layout before GenerateNewLBA replaces LBA_Offset with the new positions.
			for (int i = 0; i < numLBA; i++)
			{
				OLD_LBA_Offset[i] = LBA_Offset[i];
				OLD_LBA_Size[i] = LBA_Size[i];
				OLD_LBA_Type[i] = LBA_Type[i];
				OLD_LBA_Flag[i] = LBA_Flag[i];
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show("Error reading source ISO: " + ex.Message);
			set_enabled(enabled: true);
			return;
		}
		try
		{
			// Removes any extracted FILE00015.dat before the layout is built, so entry 15 keeps
			// its original slot size. GenerateNewSizetbl then recreates the file, and the write
			// loop applies it.
			ModFunctions.DeleteFileIfExist(sSZTBLNew);
			_add_to_log("✓ Creating LBA...");
			GenerateNewLBA(sLBA, sLBAPatch);
			_add_to_log("✓ LBA Complete...");
			_add_to_log("✓ Creating Sizetable...");
			GenerateNewSizetbl(sSZTBLNew);
			_add_to_log("✓ Sizetable Complete...");
			// The output is opened with OpenOrCreate and never truncated, so deleting it first
			// keeps bytes from an earlier run from surviving past the new end.
			ModFunctions.DeleteFileIfExist(sPathISO2);
			_add_to_log("✓ Writing Patched ISO...");
			_update_progress_label("Writing Headers...");
			WriteFile(sPathISO2, sISOHeader, ofsISOHeader);
			WriteFile(sPathISO2, sLBAPatch, ofsLBA);
			WriteFile(sPathISO2, sLBADIR, ofsLBADIR);
			pbISO.Maximum = numLBA - 1;
			pbISO.Value = 0;
			_add_to_log("✓ Applying Files...");
			using (FileStream sourceStream = new FileStream(sPathISO, FileMode.Open, FileAccess.Read))
			{
				using FileStream patchedStream = new FileStream(sPathISO2, FileMode.OpenOrCreate, FileAccess.ReadWrite);
				// Each entry is written at its new offset. A replacement file is written as-is.
				// Otherwise the original bytes are copied from the source at the OLD_ offset and
				// size.
				for (int j = 0; j < numLBA; j++)
				{
					string fileName = $"FILE{j:D5}.dat";
					string replacementPath = Path.Combine(sPathReplace, fileName);
					patchedStream.Seek(LBA_Offset[j], SeekOrigin.Begin);
					if (File.Exists(replacementPath))
					{
						byte[] data = File.ReadAllBytes(replacementPath);
						patchedStream.Write(data, 0, data.Length);
					}
					else
					{
						CopyBlockFromISOStream(sourceStream, patchedStream, OLD_LBA_Offset[j], OLD_LBA_Size[j]);
					}
					pbISO.Value = j;
					if (j % 50 == 0)
					{
						// Updating the label only every 50 entries limits the DoEvents calls.
						_update_progress_label($"Patching Files {j + 1:D5}/{numLBA:D5}");
					}
				}
			}
			_add_to_log("✓ Updating PVD...");
			_update_progress_label("Updating PVD...");
			// Runs last because it needs the final file length.
			_patch_pvd_sector_count(sPathISO2);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error writing patched ISO: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			set_enabled(enabled: true);
			return;
		}
		_add_to_log("✓ Patch Complete!");
		_update_progress_label("Finished!");
		MessageBox.Show(this, "Patch applied successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		set_enabled(enabled: true);
	}

	private void btnAbout_Click(object sender, EventArgs e)
	{
		set_enabled(enabled: true);
		MessageBox.Show(this, "FFX-2 English Patcher 4.0.\nThis program applies the english patch to\nFinal Fantasy X-2 International [PS2].\n\nPatcher and Program made by Obteto999.\nVarious bugs and issues fixed by Cynora.\nMAP Texture tool made by Brametor.\nBattle star position system by Orvel.", "About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}

	private void btnOpenISO_Click(object sender, EventArgs e)
	{
		using (OpenFileDialog openFileDialog = new OpenFileDialog())
		{
			openFileDialog.Filter = "ISO Files (*.iso)|*.iso|All Files (*.*)|*.*";
			openFileDialog.Title = "Select FFX-2 International (SLPM_654.78) ISO";
			if (openFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			sPathISO = openFileDialog.FileName;
			string directoryName = Path.GetDirectoryName(sPathISO);
			// The patched copy always goes next to the source under a fixed name, replacing any
			// earlier output when Apply Patch runs.
			sPathISO2 = Path.Combine(directoryName, "ffx2_int_english_patched_v4.iso");
		}
		_clear_log();
		btnIsoRepack.Enabled = false;
		_add_to_log("✓ Opening: " + Path.GetFileName(sPathISO));
		_add_to_log("✓ Validating ISO...");
		Application.DoEvents();
		long signatureOffset = 534657L;
		string expectedSignature = "SLPM_654.78";
		byte[] signatureBytes = new byte[expectedSignature.Length];
		string foundSignature = "";
		bool isValid = false;
		try
		{
			using (FileStream fileStream = new FileStream(sPathISO, FileMode.Open, FileAccess.Read))
			{
				fileStream.Seek(signatureOffset, SeekOrigin.Begin);
				// A short read at the signature offset leaves isValid false and foundSignature
				// empty, and this shows up in the error dialog.
				if (fileStream.Read(signatureBytes, 0, signatureBytes.Length) == signatureBytes.Length)
				{
					foundSignature = Encoding.ASCII.GetString(signatureBytes);
					if (foundSignature == expectedSignature)
					{
						isValid = true;
					}
				}
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error reading ISO file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			_add_to_log("✗ Error reading file: " + ex.Message);
			sPathISO = "";
			return;
		}
		if (isValid)
		{
			_add_to_log("✓ ISO Validated (SLPM_654.78).");
			_add_to_log("✓ Checking file data...");
			Application.DoEvents();
			try
			{
				// WriteAllBytes overwrites files of the same name, so opening an ISO again
				// refreshes the temp folder.
				ExtractEmbeddedResources(sPathReplace);
				btnIsoRepack.Enabled = true;
				_add_to_log("✓ Ready to patch.");
			}
			catch (Exception ex)
			{
				_add_to_log("✗ FAILED to extract patch data: " + ex.Message);
				MessageBox.Show(this, "Failed to extract patch data. The application may be corrupted.\n\nError: " + ex.Message, "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				sPathISO = "";
			}
		}
		else
		{
			MessageBox.Show(this, "The selected file is not a valid FFX-2 International (SLPM_654.78) ISO.\n\nExpected Signature: '" + expectedSignature + "'\nSignature Found: '" + foundSignature + "'", "Invalid ISO File", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			_add_to_log("✗ Validation Failed.");
			_add_to_log("✗ Wrong Signature: '" + foundSignature + "'.");
			sPathISO = "";
		}
	}

	/// <summary>
	/// Copies in 80 KiB chunks and stops early if the source ends first. A size of zero or less
	/// copies nothing.
	/// </summary>
	private void CopyBlockFromISOStream(FileStream src, FileStream dest, long offset, long size)
	{
		if (size <= 0)
		{
			return;
		}
		src.Seek(offset, SeekOrigin.Begin);
		byte[] buffer = new byte[81920];
		long remaining = size;
		while (remaining > 0)
		{
			int toRead = (int)Math.Min(remaining, buffer.Length);
			int bytesRead = src.Read(buffer, 0, toRead);
			if (bytesRead == 0)
			{
				break;
			}
			dest.Write(buffer, 0, bytesRead);
			remaining -= bytesRead;
		}
	}

	/// <summary>
	/// Replaces OutPath with up to Size bytes taken from ISOPath starting at Offset. The result is
	/// shorter if the ISO ends before Offset + Size.
	/// </summary>
	private void ExtractFile(string ISOPath, string OutPath, long Offset, long Size)
	{
		ModFunctions.DeleteFileIfExist(OutPath);
		try
		{
			using FileStream isoStream = new FileStream(ISOPath, FileMode.Open, FileAccess.Read);
			using FileStream outStream = new FileStream(OutPath, FileMode.Create, FileAccess.Write);
			isoStream.Seek(Offset, SeekOrigin.Begin);
			byte[] buffer = new byte[81920];
			long remaining = Size;
			while (remaining > 0)
			{
				int toRead = (int)Math.Min(remaining, buffer.Length);
				int bytesRead = isoStream.Read(buffer, 0, toRead);
				if (bytesRead == 0)
				{
					break;
				}
				outStream.Write(buffer, 0, bytesRead);
				remaining -= bytesRead;
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error in ExtractFile: " + ex.Message, "Error Extracting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Overwrites bytes in place at Offset without truncating, and grows the file when Offset lies
	/// past its end.
	/// </summary>
	private void WriteFile(string ISOPath, string InPath, long Offset)
	{
		try
		{
			byte[] data = File.ReadAllBytes(InPath);
			using FileStream fileStream = new FileStream(ISOPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
			fileStream.Seek(Offset, SeekOrigin.Begin);
			fileStream.Write(data, 0, data.Length);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error in WriteFile: " + ex.Message, "Repackaging Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Each entry packs a sector number in bits 0–21, a flag in bits 22–23 and a type in bits
	/// 24–31. An entry's size is the distance to the next entry's sector. Example: 0x02400158 gives
	/// offset 344 * 2048 = 704512, flag 1, type 2. A following entry 0x00000160 gives size 8 * 2048
	/// = 16384.
	/// </summary>
	private void ReadLBA(string pathLBA)
	{
		try
		{
			if (!File.Exists(pathLBA))
			{
				MessageBox.Show(this, "LBA file not found: " + pathLBA, "LBA Read Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return;
			}
			using FileStream input = new FileStream(pathLBA, FileMode.Open, FileAccess.Read);
			using BinaryReader binaryReader = new BinaryReader(input);
			int index = 0;
			long length = binaryReader.BaseStream.Length;
			while (binaryReader.BaseStream.Position < length)
			{
				LBA_Data[index] = binaryReader.ReadUInt32();
				if (binaryReader.BaseStream.Position >= length)
				{
					break;
				}
				uint nextEntry = binaryReader.ReadUInt32();
				LBA_Offset[index] = (LBA_Data[index] & 0x3FFFFF) * 2048L;
				LBA_Type[index] = (int)(LBA_Data[index] >> 24) & 0xFF;
				LBA_Flag[index] = (int)(LBA_Data[index] >> 22) & 3;
				// A zero entry ends the table; this entry's size is taken from the ISO length
				// below.
				if (nextEntry == 0)
				{
					break;
				}
				long nextOffset = (nextEntry & 0x3FFFFF) * 2048L;
				LBA_Size[index] = nextOffset - LBA_Offset[index];
				// Steps back over the lookahead word so the next pass reads it as its own entry.
				binaryReader.BaseStream.Seek(-4L, SeekOrigin.Current);
				index++;
			}
			// The last entry runs to the end of the source ISO.
			long isoLength = new FileInfo(sPathISO).Length;
			LBA_Size[index] = isoLength - LBA_Offset[index];
			numLBA = index + 1;
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error in ReadLBA: " + ex.Message, "LBA Read Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Lays entries out back to back from ofsStart and records the new offsets in LBA_Offset. A
	/// replaced entry takes its stored size from CalcAlignment of the file length at 2048. An
	/// unreplaced entry keeps its original size, flag and type and only moves.
	/// </summary>
	private void GenerateNewLBA(string OldPath, string outPath)
	{
		long offset = ofsStart;
		pbISO.Maximum = numLBA - 1;
		pbISO.Value = 0;
		_update_progress_label($"Creating LBA {0:D5}/{numLBA:D5}");
		for (int i = 0; i < numLBA; i++)
		{
			string fileName = $"FILE{i:D5}.dat";
			string replacementPath = Path.Combine(sPathReplace, fileName);
			long storedSize = 0L;
			if (File.Exists(replacementPath))
			{
				long length = new FileInfo(replacementPath).Length;
				var (isCompressed, _) = CheckFileCompression(replacementPath);
				int flag = 0;
				int type = 0;
				if (isCompressed)
				{
					flag = 1;
					type = LBA_Type[i];
				}
				else
				{
					flag = 0;
					// For an uncompressed replacement, the type is the count of 8-byte padding
					// units in its last sector. Example: length 5000 gives 5000 % 2048 = 904, then
					// (2048 - 904) / 8 = 143. A multiple of 2048 gives 0.
					type = (int)Math.Round((2048.0 - length % 2048.0) % 2048.0 / 8.0);
				}
				LBA_Data_new[i] = (uint)((int)(offset / 2048) | (flag << 22) | (type << 24));
				storedSize = ModFunctions.CalcAlignment(length, 2048);
			}
			else
			{
				LBA_Data_new[i] = (uint)((int)(offset / 2048) | (LBA_Flag[i] << 22) | (LBA_Type[i] << 24));
				storedSize = LBA_Size[i];
			}
			LBA_Offset[i] = offset;
			offset += storedSize;
			pbISO.Value = i;
			if (i % 100 == 0)
			{
				_update_progress_label($"Creating LBA {i + 1:D5}/{numLBA:D5}");
			}
		}
		ModFunctions.DeleteFileIfExist(outPath);
		try
		{
			using FileStream fileStream = new FileStream(outPath, FileMode.Create, FileAccess.Write);
			using BinaryWriter binaryWriter = new BinaryWriter(fileStream);
			// All maxLBA words are written, so the new table fills the whole 131072-byte region.
			// Entries past numLBA stay zero from the array's creation, and that zero ends the
			// table for ReadLBA.
			for (int j = 0; j < maxLBA; j++)
			{
				binaryWriter.Write(LBA_Data_new[j]);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error in GenerateNewLBA: " + ex.Message, "Error Creating LBA.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Writes one size per entry, counted in 8-byte units. Each int is written and then the stream
	/// steps back one byte, so entries are packed as 3 little-endian bytes. Each entry's high byte
	/// is overwritten by the next entry, and the last one leaves one extra byte.
	/// </summary>
	private void GenerateNewSizetbl(string outPath)
	{
		ModFunctions.DeleteFileIfExist(outPath);
		try
		{
			using FileStream output = new FileStream(outPath, FileMode.Create, FileAccess.Write);
			using BinaryWriter binaryWriter = new BinaryWriter(output);
			pbISO.Maximum = numLBA - 1;
			pbISO.Value = 0;
			_update_progress_label($"Creating Sizetable {0:D5}/{numLBA:D5}");
			for (int i = 0; i < numLBA; i++)
			{
				string fileName = $"FILE{i:D5}.dat";
				string path = Path.Combine(sPathReplace, fileName);
				// The source size minus the padding that the type counts in 8-byte units.
				long unpaddedSize = LBA_Size[i] - LBA_Type[i] * 8;
				long sizeUnits;
				// These two entries get fixed values instead of computed ones.
				if (fileName == "FILE00015.dat")
				{
					sizeUnits = 5651L;
				}
				else if (fileName == "FILE24554.dat")
				{
					sizeUnits = 0L;
				}
				else if (File.Exists(path))
				{
					var (isCompressed, uncompressedSize) = CheckFileCompression(path);
					// A compressed replacement reports its header's uncompressed size; any other
					// replacement reports its file length.
					sizeUnits = ((!isCompressed) ? ((long)Math.Round(ModFunctions.CalcAlignment(new FileInfo(path).Length, 8) / 8.0)) : ((long)Math.Round(ModFunctions.CalcAlignment(uncompressedSize, 8) / 8.0)));
				}
				else if (!ModFunctions.IsCompressed(LBA_Flag[i]))
				{
					sizeUnits = (long)Math.Round(unpaddedSize / 8.0);
				}
				else
				{
					// Reads the compression header at the entry's old position in the source. If
					// no positive size is found, it falls back to the old stored size.
					int uncompressedSizeFromISO = GetUncompressedSizeFromISO(sPathISO, OLD_LBA_Offset[i]);
					sizeUnits = ((uncompressedSizeFromISO <= 0) ? ((long)Math.Round(ModFunctions.CalcAlignment(OLD_LBA_Size[i], 8) / 8.0)) : ((long)Math.Round(ModFunctions.CalcAlignment(uncompressedSizeFromISO, 8) / 8.0)));
				}
				binaryWriter.Write((int)sizeUnits);
				binaryWriter.BaseStream.Seek(-1L, SeekOrigin.Current);
				pbISO.Value = i;
				if (i % 100 == 0)
				{
					_update_progress_label($"Creating Sizetable {i + 1:D5}/{numLBA:D5}");
				}
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error in GenerateNewSizetbl: " + ex.Message, "Error Creating Sizetable", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Returns the int32 after a leading marker byte of 1 or 2. A different marker or any read
	/// error gives 0.
	/// </summary>
	private int GetUncompressedSizeFromISO(string isoPath, long offset)
	{
		try
		{
			using FileStream input = new FileStream(isoPath, FileMode.Open, FileAccess.Read);
			input.Seek(offset, SeekOrigin.Begin);
			using BinaryReader binaryReader = new BinaryReader(input);
			byte marker = binaryReader.ReadByte();
			if (marker == 1 || marker == 2)
			{
				return binaryReader.ReadInt32();
			}
			return 0;
		}
		catch
		{
		}
		return 0;
	}

	/// <summary>
	/// A file counts as compressed only when it starts with byte 1 or 2 and the following
	/// little-endian int32 is positive. Missing, empty, shorter-than-5-byte or unreadable files
	/// count as uncompressed with size 0.
	/// </summary>
	private (bool isCompressed, int size) CheckFileCompression(string path)
	{
		if (!File.Exists(path))
		{
			return (isCompressed: false, size: 0);
		}
		try
		{
			using FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read);
			using BinaryReader binaryReader = new BinaryReader(input);
			if (binaryReader.BaseStream.Length == 0L)
			{
				return (isCompressed: false, size: 0);
			}
			byte marker = binaryReader.ReadByte();
			if (marker == 1 || marker == 2)
			{
				if (binaryReader.BaseStream.Length < 5)
				{
					return (isCompressed: false, size: 0);
				}
				int size = binaryReader.ReadInt32();
				if (size > 0)
				{
					return (isCompressed: true, size: size);
				}
				return (isCompressed: false, size: 0);
			}
			return (isCompressed: false, size: 0);
		}
		catch (EndOfStreamException)
		{
			return (isCompressed: false, size: 0);
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, "Error checking " + path + ": " + ex.Message, "Error CheckFileCompression", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return (isCompressed: false, size: 0);
		}
	}

	/// <summary>
	/// The count is the file length divided by 2048, truncated, so a non-multiple only triggers a
	/// warning. It is written little-endian and then byte-reversed right after, filling 8 bytes, as
	/// ISO 9660 stores both-endian numbers.
	/// </summary>
	private void _patch_pvd_sector_count(string iso_path)
	{
		try
		{
			long length = new FileInfo(iso_path).Length;
			int sectorSize = 2048;
			uint sectorCount = (uint)(length / sectorSize);
			if (length % sectorSize != 0L)
			{
				MessageBox.Show(this, $"The final ISO size ({length}) is not a multiple of {sectorSize}." + "The PVD may be incorrect", "PVD Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			using (FileStream fileStream = new FileStream(iso_path, FileMode.Open, FileAccess.ReadWrite))
			{
				fileStream.Seek(PVD_SECTOR_COUNT_OFFSET, SeekOrigin.Begin);
				using BinaryWriter binaryWriter = new BinaryWriter(fileStream, Encoding.ASCII, leaveOpen: true);
				binaryWriter.Write(sectorCount);
				byte[] bigEndian = BitConverter.GetBytes(sectorCount);
				Array.Reverse(bigEndian);
				binaryWriter.Write(bigEndian);
			}
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, $"The patch could not be applied to the PVD (offset {PVD_SECTOR_COUNT_OFFSET}): {ex.Message}", "Error Fixing PVD", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			throw;
		}
	}

	/// <summary>
	/// Blocks closing while a run is in progress. Otherwise it deletes the temp folder and ignores
	/// any failure to do so.
	/// </summary>
	private void FrmStartup_FormClosing(object sender, FormClosingEventArgs e)
	{
		if (isBusy)
		{
			MessageBox.Show(this, "Please wait for the current operation to finish.", "Operation in progress.", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			e.Cancel = true;
			return;
		}
		try
		{
			if (Directory.Exists(sPathReplace))
			{
				Directory.Delete(sPathReplace, recursive: true);
			}
		}
		catch
		{
		}
	}

	protected override void WndProc(ref Message m)
	{
		// While busy, left-button presses on the title bar are dropped, so the window cannot be
		// dragged during a run.
		if (m.Msg == WM_NCLBUTTONDOWN && m.WParam.ToInt32() == HT_CAPTION && isBusy)
		{
			return;
		}
		base.WndProc(ref m);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The log label auto-sizes with a maximum width of 280 and no height limit, so long lines wrap
	/// and its growing height drives the panel's auto-scroll.
	/// </summary>
	private void InitializeComponent()
	{
		ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(FrmStartup));
		group_box2 = new GroupBox();
		pbISO = new ProgressBar();
		lblProgress = new Label();
		log_frame = new Panel();
		log_text = new Label();
		log_scroll = new VScrollBar();
		btnIsoRepack = new Button();
		btnAbout = new Button();
		btnOpenISO = new Button();
		group_box2.SuspendLayout();
		log_frame.SuspendLayout();
		SuspendLayout();
		group_box2.Controls.Add(pbISO);
		group_box2.Controls.Add(lblProgress);
		group_box2.Controls.Add(log_frame);
		group_box2.Location = new Point(20, 41);
		group_box2.Name = "group_box2";
		group_box2.Size = new Size(310, 250);
		group_box2.TabIndex = 0;
		group_box2.TabStop = false;
		group_box2.Text = "ISO Patcher";
		group_box2.Enter += GroupBox1_Enter;
		pbISO.Location = new Point(10, 36);
		pbISO.Name = "pbISO";
		pbISO.Size = new Size(290, 20);
		pbISO.TabIndex = 2;
		lblProgress.Location = new Point(8, 14);
		lblProgress.Name = "lblProgress";
		lblProgress.Size = new Size(290, 16);
		lblProgress.TabIndex = 1;
		lblProgress.Text = "Ready";
		lblProgress.TextAlign = ContentAlignment.MiddleCenter;
		log_frame.AutoScroll = true;
		log_frame.BackColor = Color.FromArgb(20, 20, 20);
		log_frame.Controls.Add(log_text);
		log_frame.Font = new Font("Segoe UI", 9.25f);
		log_frame.ForeColor = SystemColors.Control;
		log_frame.Location = new Point(10, 66);
		log_frame.Name = "log_frame";
		log_frame.Size = new Size(290, 173);
		log_frame.TabIndex = 0;
		log_text.AutoSize = true;
		log_text.BackColor = Color.FromArgb(20, 20, 20);
		log_text.ForeColor = Color.White;
		log_text.Location = new Point(0, 0);
		log_text.MaximumSize = new Size(280, 0);
		log_text.Name = "log_text";
		log_text.Size = new Size(0, 17);
		log_text.TabIndex = 0;
		log_scroll.Location = new Point(0, 0);
		log_scroll.Name = "log_scroll";
		log_scroll.Size = new Size(17, 80);
		log_scroll.TabIndex = 0;
		btnIsoRepack.Enabled = false;
		btnIsoRepack.Location = new Point(128, 10);
		btnIsoRepack.Name = "btnIsoRepack";
		btnIsoRepack.Size = new Size(96, 23);
		btnIsoRepack.TabIndex = 2;
		btnIsoRepack.Text = "Apply Patch";
		btnIsoRepack.UseVisualStyleBackColor = true;
		btnIsoRepack.Click += btnIsoRepack_Click;
		btnAbout.Location = new Point(235, 10);
		btnAbout.Name = "btnAbout";
		btnAbout.Size = new Size(96, 23);
		btnAbout.TabIndex = 3;
		btnAbout.Text = "About";
		btnAbout.UseVisualStyleBackColor = true;
		btnAbout.Click += btnAbout_Click;
		btnOpenISO.Location = new Point(20, 10);
		btnOpenISO.Name = "btnOpenISO";
		btnOpenISO.Size = new Size(96, 23);
		btnOpenISO.TabIndex = 1;
		btnOpenISO.Text = "Open ISO";
		btnOpenISO.UseVisualStyleBackColor = true;
		btnOpenISO.Click += btnOpenISO_Click;
		base.AutoScaleDimensions = new SizeF(6f, 13f);
		base.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new Size(350, 309);
		base.Controls.Add(btnOpenISO);
		base.Controls.Add(btnAbout);
		base.Controls.Add(btnIsoRepack);
		base.Controls.Add(group_box2);
		base.FormBorderStyle = FormBorderStyle.FixedSingle;
		base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
		base.MaximizeBox = false;
		base.Name = "FrmStartup";
		Text = "FFX-2 English Patcher 4.0";
		group_box2.ResumeLayout(false);
		log_frame.ResumeLayout(false);
		log_frame.PerformLayout();
		ResumeLayout(false);
	}
}
