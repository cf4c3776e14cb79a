// Stand-in for the IdrFormEngine OCR form SDK, which cannot be had here: only the members that
// Sample1 calls. ImageMagick does the image work and Tesseract the reading; it asks for no licence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace IdrFormEngine {
	public class IDRException : Exception {
		public int No;
		public IDRException(int no, string message) : base(message) { No = no; }
		public bool InvalidLicense() { return false; }
	}

	public class IDRWarning : Exception {
		public int No;
		public IDRWarning(int no) { No = no; }
	}

	public interface IField { string ExtractFieldText(); }

	public interface IFormat {
		int NumOfFields { get; }
		int FormatNo { get; }
		IField Begin();
		IField Next();
	}

	public interface IEngine {
		FormatList FormatList { get; }
		void SetBitmap(string file, int page);
		void AutoSkew();
		double GetSkewAngle();
		IFormat MatchFormatRotate();
		int GetRotateAngle();
	}

	// One user at a time: the lock file is held while the engine is out.
	public static class EngineFactory {
		static FileStream lockFile;
		public static IEngine GetEngine() {
			try {
				lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "IdrFormEngine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			}
			catch(IOException) {
				return null;
			}
			return new Engine();
		}
		public static void ReleaseEngine(ref IEngine en) {
			lockFile.Close();
			en = null;
		}
	}

	// A .fmt file: "width height", then "x y width height" a field.
	public class FormatList {
		internal List<Format> Formats = new List<Format>();
		public void Add(string path) {
			if(!File.Exists(path))
				throw new IDRException(0x601, "format file not found: " + path);
			string[] lines = File.ReadAllLines(path);
			Format f = new Format(Formats.Count, Numbers(lines[0]));
			for(int i = 1; i < lines.Length; i++)
				if(lines[i].Trim() != "")
					f.Fields.Add(new Field(Numbers(lines[i])));
			Formats.Add(f);
		}
		static int[] Numbers(string line) {
			return Array.ConvertAll(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), int.Parse);
		}
	}

	public class Format : IFormat {
		internal int[] Size;
		internal List<Field> Fields = new List<Field>();
		int no, index;
		public Format(int no, int[] size) { this.no = no; Size = size; }
		public int NumOfFields { get { return Fields.Count; } }
		public int FormatNo { get { return no; } }
		public IField Begin() { index = 0; return Next(); }
		public IField Next() { return index < Fields.Count ? Fields[index++] : null; }
	}

	public class Field : IField {
		int[] r;
		public Field(int[] rect) { r = rect; }
		public string ExtractFieldText() {
			if(r[0] >= Engine.Width || r[1] >= Engine.Height)
				return "";
			string cut = Path.Combine(Path.GetTempPath(), "IdrFormEngine-field.png");
			Engine.Run("convert", Engine.Page, "-crop", r[2] + "x" + r[3] + "+" + r[0] + "+" + r[1], "+repage", cut);
			return Engine.Run("tesseract", cut, "stdout", "--psm", "7").Trim();
		}
	}

	public class Engine : IEngine {
		internal static string Page = Path.Combine(Path.GetTempPath(), "IdrFormEngine-page.png");
		internal static int Width, Height;
		FormatList formats = new FormatList();
		double skew;
		int rotate;

		public FormatList FormatList { get { return formats; } }

		public void SetBitmap(string file, int page) {
			File.Delete(Page);
			string[] pages = Run("identify", "-format", "%n %w %h\n", file).Split('\n', StringSplitOptions.RemoveEmptyEntries);
			if(page < 1 || page > pages.Length)
				throw new IDRException(1541, "page out of range: " + page);
			string[] p = pages[page - 1].Split(' ');
			Width = int.Parse(p[1]);
			Height = int.Parse(p[2]);
			Run("convert", file + "[" + (page - 1) + "]", Page);
		}

		public void AutoSkew() {
			string angle = Run("convert", Page, "-background", "white", "-deskew", "40%", "-print", "%[deskew:angle]",
				"-gravity", "center", "-extent", Width + "x" + Height, "+repage", Page);
			skew = double.Parse(angle, CultureInfo.InvariantCulture);
		}

		public double GetSkewAngle() { return skew; }

		// Upright, or a quarter turn clockwise that is turned back.
		public IFormat MatchFormatRotate() {
			foreach(Format f in formats.Formats) {
				if(f.Size[0] == Width && f.Size[1] == Height) {
					rotate = 0;
					return f;
				}
				if(f.Size[0] == Height && f.Size[1] == Width) {
					Run("convert", Page, "-rotate", "270", Page);
					(Width, Height) = (Height, Width);
					rotate = 3;
					return f;
				}
			}
			throw new IDRWarning(-1);
		}

		public int GetRotateAngle() { return rotate; }

		internal static string Run(string tool, params string[] args) {
			ProcessStartInfo si = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach(string a in args)
				si.ArgumentList.Add(a);
			using(Process p = Process.Start(si)) {
				var err = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				if(p.ExitCode != 0)
					throw new IDRException(0x606, tool + ": " + err.Result);
				return output;
			}
		}
	}
}
