/*
 * Runs the built IAC_Merge program as a child process on temporary assembly files and checks its
 * exit code, console report and merged file. Each test writes sources into a fresh folder, passes
 * the main file's path to Run and compares the results. The expected merge puts equ lines first,
 * then rodata, then BSS, then code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IAC_Merge.Tests
{
	public class MergeTests
	{
		// Main keeps its state in static fields and ends with Environment.Exit, so each run is a child process.
		static (int code, string output) Run(string source)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IAC_Merge.dll"));
			start.ArgumentList.Add(source);
			using var process = Process.Start(start);
			// Reading the output before WaitForExit keeps the child from blocking on a full pipe.
			string output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			// Normalizing line endings lets the same assertions pass on Windows.
			return (process.ExitCode, output.Replace("\r\n", "\n"));
		}

		static string NewFolder()
		{
			// A unique folder per test keeps runs apart, and the lib subfolder holds included
			// files.
			string dir = Path.Combine(Path.GetTempPath(), "iac_merge_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(dir, "lib"));
			return dir;
		}

		[Fact]
		public void MergesIncludesBySection()
		{
			string dir = NewFolder();
			string main = Path.Combine(dir, "main.asm");
			// util.asm includes main.asm back, and main.asm includes util.asm twice, yet the
			// expected text shows each file's lines once.
			File.WriteAllText(main, "#include: lib/util.asm\n; main\n#section: equ\nSIZE equ 4\n#section: BSS\nbuf resb SIZE\n#section: code\n_start:\n\n#include: lib/util.asm\n    ret\n");
			File.WriteAllText(Path.Combine(dir, "lib", "util.asm"), "#include: ../main.asm\nhelper: ; helper\n#section: rodata\nmsg db 0\n");

			var (code, output) = Run(main);

			Assert.Equal(0, code);
			Assert.Equal("SIZE equ 4\nmsg db 0\nbuf resb SIZE\nhelper: ; helper\n; main\n_start:\n\n    ret\n",
				File.ReadAllText(Path.Combine(dir, "main_merged.asm")).Replace("\r\n", "\n"));
			// Of the 8 output lines, 2 contain ';' and 1 is blank.
			Assert.Contains("Included 2 files and output 8 lines in total:\n\t2 comments\n\t1 empty lines", output);
		}

		[Fact]
		public void ChecksMistakes()
		{
			string dir = NewFolder();
			string main = Path.Combine(dir, "main.asm");

			var (code, output) = Run(Path.Combine(dir, "none.asm"));
			Assert.Equal(1, code);
			Assert.Contains("Could not find source file", output);

			File.WriteAllText(main, "nop\n#include: lib/none.asm\n");
			(code, output) = Run(main);
			Assert.Equal(1, code);
			Assert.Contains($"Could not find source file '{Path.Combine(dir, "lib", "none.asm")}':\n\tIn '{main}' at line 2.", output);

			File.WriteAllText(main, "nop\n\n#section: stack\n");
			(code, output) = Run(main);
			Assert.Equal(1, code);
			Assert.Contains($"Invalid section name 'stack':\n\tIn '{main}' at line 3.", output);
		}
	}
}
