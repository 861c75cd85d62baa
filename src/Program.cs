/*
 * Merges a source file and every file it pulls in through "#include:" lines into one file with a
 * "_merged" suffix beside the source. Main opens one temporary writer per section and calls
 * IncludeFile, which reads lines, recurses on includes and switches the current section on
 * "#section:" lines. Every other line goes through WriteToSection to the writer of the current
 * section. Main then copies the temporary files into the output in the order equ, data, text and
 * deletes them, so section content is regrouped whatever order it appeared in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IAC_Merge
{
	class Program
	{
		private enum Section
		{
			Text,
			Data,
			Equ,
			Invalid
		}

		static StreamWriter equSection;
		static StreamWriter dataSection;
		static StreamWriter textSection;
		/// <summary>
		/// Full paths of files already processed; List.Contains compares exact strings, so a path
		/// already listed is skipped and circular includes are read once.
		/// </summary>
		static readonly List<string> includedFiles = new List<string>();
		/// <summary>
		/// loc counts written lines, loc_comment those containing a semicolon, and loc_empty those
		/// that are blank or whitespace only; directive lines are never counted.
		/// </summary>
		static int loc = 0;
		static int loc_empty = 0;
		static int loc_comment = 0;

		static void Main(string[] args)
		{
			if(args.Length == 0)
			{
				Console.WriteLine("Usage: IAC_Merge <source file>");
				Environment.Exit(1);
			}

			// Check whether source file exists
			if(!SafeFileExists(args[0]))
			{
				Console.WriteLine("Could not find source file '" + args[0] + "'.");
				Environment.Exit(1);
			}

			// Take args[0] and create multiple file from it
			string sourceFileDirectory = Path.GetDirectoryName(args[0]);
			// File.Create overwrites existing files; for example "prog.asm" yields
			// "prog_merged.asm" and "prog_sect_equ.asm".
			FileStream outputFile = File.Create(Path.Combine(sourceFileDirectory, Path.GetFileNameWithoutExtension(args[0]) + "_merged" + Path.GetExtension(args[0])));
			FileStream tempEqu = File.Create(Path.Combine(sourceFileDirectory, Path.GetFileNameWithoutExtension(args[0]) + "_sect_equ" + Path.GetExtension(args[0])));
			FileStream tempData = File.Create(Path.Combine(sourceFileDirectory, Path.GetFileNameWithoutExtension(args[0]) + "_sect_data" + Path.GetExtension(args[0])));
			FileStream tempText = File.Create(Path.Combine(sourceFileDirectory, Path.GetFileNameWithoutExtension(args[0]) + "_sect_text" + Path.GetExtension(args[0])));
			equSection = new StreamWriter(tempEqu);
			dataSection = new StreamWriter(tempData);
			textSection = new StreamWriter(tempText);

			// Include all files
			includedFiles.Add(Path.GetFullPath(args[0]));
			IncludeFile(args[0]);
			// Flushing pushes buffered text into the temporary streams so that the copies below
			// see every written line.
			equSection.Flush();
			dataSection.Flush();
			textSection.Flush();
			// Writing leaves the position at the end, so without this rewind CopyTo would copy
			// nothing. Each copy runs before the dispose, because disposing the writer also closes
			// its stream.
			tempEqu.Seek(0, SeekOrigin.Begin);
			tempEqu.CopyTo(outputFile);
			equSection.Dispose();
			tempData.Seek(0, SeekOrigin.Begin);
			tempData.CopyTo(outputFile);
			dataSection.Dispose();
			tempText.Seek(0, SeekOrigin.Begin);
			tempText.CopyTo(outputFile);
			textSection.Dispose();
			outputFile.Flush();
			outputFile.Dispose();
			File.Delete(tempEqu.Name);
			File.Delete(tempData.Name);
			File.Delete(tempText.Name);

			Console.WriteLine("Successfully merged files.");
			Console.WriteLine($"Included {includedFiles.Count} files and output {loc} lines in total:\n\t{loc_comment} comments\n\t{loc_empty} empty lines");
		}

		private static void IncludeFile(string path)
		{
			// The section is local, so every file starts in text and a "#section:" inside an
			// included file does not carry back to the including file.
			Section curSection = Section.Text;
			StreamReader inputFile = File.OpenText(path);
			int lineNumber = 0;
			string curDir = Path.GetDirectoryName(path);

			// Process the file line by line
			while(!inputFile.EndOfStream)
			{
				// Read line and process it
				string line = inputFile.ReadLine();
				lineNumber++;

				// Check whether line is command or just normal output
				if(line.Contains("#include:"))
				{
					// Include all the characters after command statement and trim to remove the leading whitespaces
					int index = line.IndexOf("#include:");
					string includeFile = line.Substring(index + "#include:".Length).Trim();
					// A relative name is resolved against the including file's directory, not the
					// working directory.
					includeFile = Path.Combine(curDir, includeFile);
					includeFile = Path.GetFullPath(includeFile);

					// Check whether include file exists
					if(!SafeFileExists(includeFile))
					{
						string cleanedUpPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path));
						Console.WriteLine($"Could not find source file '{includeFile}':\n\tIn '{cleanedUpPath}' at line {lineNumber}.");
						Environment.Exit(1);
					}

					// Include all the stuff from included file
					if(!includedFiles.Contains(includeFile))
					{
						Console.WriteLine("Including '" + includeFile + "'.");
						includedFiles.Add(includeFile);
						IncludeFile(includeFile);
					}
				}
				else if(line.Contains("#section:"))
				{
					// Take all the characters after command statement and trim to remove the leading whitespaces
					int index = line.IndexOf("#section:");
					string sectionName = line.Substring(index + "#section:".Length).Trim();
					curSection = SectionFromString(sectionName);

					if(curSection == Section.Invalid)
					{
						string cleanedUpPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path));
						Console.WriteLine($"Invalid section name '{sectionName}':\n\tIn '{cleanedUpPath}' at line {lineNumber}.");
						Environment.Exit(1);
					}
				}
				else
				{
					// Write the line to the current section
					WriteToSection(line, curSection);
					loc++;
					if(line.Contains(";")) { loc_comment++; }
					if(string.IsNullOrWhiteSpace(line)) { loc_empty++; }
				}
			}
			inputFile.Dispose();
		}

		private static void WriteToSection(string line, Section sect)
		{
			switch(sect)
			{
				case Section.Text:
					textSection.WriteLine(line);
					break;

				case Section.Equ:
					equSection.WriteLine(line);
					break;

				case Section.Data:
					dataSection.WriteLine(line);
					break;

				// IncludeFile exits on Section.Invalid before any write, so this branch is not
				// reached from there.
				default:
					throw new Exception("Section problems...");
			}
		}

		private static Section SectionFromString(string sect)
		{
			// Names are matched case-insensitively, so "BSS" and "rodata" both select Data.
			switch(sect.ToLowerInvariant())
			{
				case "text":
				case "code":
					return Section.Text;

				case "data":
				case "bss":
				case "rodata":
					return Section.Data;

				case "equ":
					return Section.Equ;

				default:
					return Section.Invalid;
			}
		}

		private static bool SafeFileExists(string path)
		{
			// Any exception from File.Exists yields false, so Main and IncludeFile report such a
			// path as a missing file.
			try
			{
				return File.Exists(path);
			}
			catch
			{
				return false;
			}
		}
	}
}
