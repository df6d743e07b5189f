/*
 * These are editor utilities with no state shared between the classes. BugLog appends formatted
 * exception records to a timestamped text file under a debug folder in the application directory,
 * unless a test override path is set. DialogPathCache keeps the last path chosen for each key in a
 * per-user text file and uses it to seed folder, open and save dialogs. GmPngWriter saves a bitmap
 * as 24-bit RGB PNG with pure black keyed transparent, but only when its pixels fit that scheme.
 * ImageExportFormat resolves a requested export format, choosing PNG or BMP by alpha.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using System.IO.Compression;
using System.Windows.Forms;
using Jalvelin.Pak;

namespace Jalvelin.Editor
{
	internal static class BugLog
	{
		/// <summary>
		/// Serializes appends within this process so two records never interleave;
		/// FileShare.ReadWrite still lets other readers open the file meanwhile.
		/// </summary>
		private static readonly object SyncRoot = new object();
		/// <summary>
		/// When non-blank, every write goes to this path instead of the dated default; Volatile
		/// gives cross-thread visibility without taking the lock.
		/// </summary>
		private static string overrideLogFilePath;
		/// <summary>
		/// Set only after a successful append, so LogFilePath can name the file that actually holds
		/// the latest record.
		/// </summary>
		private static string lastLogFilePath;

		internal static string LogFilePath
		{
			get
			{
				string overridePath = Volatile.Read(ref overrideLogFilePath);
				if (!string.IsNullOrWhiteSpace(overridePath))
					return overridePath;

				// With no override and no write yet, a fresh default path is built from the
				// current second, so the named file may not exist.
				string lastPath = Volatile.Read(ref lastLogFilePath);
				return string.IsNullOrWhiteSpace(lastPath) ? GetDefaultLogFilePath(DateTimeOffset.Now) : lastPath;
			}
		}

		/// <summary>测试替身使用的单一真正路径入口；生产环境仍写安装目录 debug。</summary>
		internal static void SetLogFilePathForTest(string path)
		{
			// Passing null or whitespace clears the override, because readers treat blank as
			// unset.
			Volatile.Write(ref overrideLogFilePath, path);
		}

		internal static void Write(Exception exception, string operation)
		{
			if (exception == null)
				return;

			try
			{
				DateTimeOffset occurredAt = DateTimeOffset.Now;
				string overridePath = Volatile.Read(ref overrideLogFilePath);
				// Without an override, the path comes from this call's own timestamp: writes in
				// the same second share a file, and writes in later seconds start new files.
				string path = string.IsNullOrWhiteSpace(overridePath) ? GetDefaultLogFilePath(occurredAt) : overridePath;
				string parent = Path.GetDirectoryName(path);
				if (!string.IsNullOrWhiteSpace(parent))
					Directory.CreateDirectory(parent);

				// Built before taking the lock, since gathering process and runtime details needs
				// no shared state.
				string record = BuildRecord(exception, operation, occurredAt);
				lock (SyncRoot)
				{
					using (FileStream stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
					using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
					{
						writer.Write(record);
						writer.Flush();
					}
					Volatile.Write(ref lastLogFilePath, path);
				}
			}
			catch
			{
				// 绝不能让诊断日志失败反过来吞掉或放大原始编辑器异常；这是明确例外。
			}
		}

		internal static string GetDefaultLogFilePath(DateTimeOffset occurredAt)
		{
			// Folder and file names use local wall-clock time, while the record header prints the
			// offset with its zone.
			DateTime timestamp = occurredAt.LocalDateTime;
			return Path.Combine(
				AppContext.BaseDirectory,
				"debug",
				timestamp.ToString("yyyy-MM", CultureInfo.InvariantCulture),
				timestamp.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				timestamp.ToString("_HH_mm_ss", CultureInfo.InvariantCulture) + ".txt");
		}

		/// <summary>
		/// Layout is a header block, then one section per exception down the InnerException chain,
		/// then a footer and a blank line. Only that chain is walked, so an AggregateException
		/// lists just its first inner exception.
		/// </summary>
		private static string BuildRecord(Exception exception, string operation, DateTimeOffset occurredAt)
		{
			StringBuilder builder = new StringBuilder(2048);
			builder.AppendLine("================ JalveLin 异常日志 ================");
			builder.Append("时间：").AppendLine(occurredAt.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture));
			builder.Append("操作：").AppendLine(string.IsNullOrWhiteSpace(operation) ? "未指定" : operation.Trim());
			builder.Append("程序：").AppendLine(GetProductName());
			builder.Append("版本：").AppendLine(GetVersion());
			builder.Append("生成日期：").AppendLine(GetBuildDate());
			builder.Append("进程：").Append(Process.GetCurrentProcess().ProcessName).Append(" (PID ").Append(Environment.ProcessId).AppendLine(")");
			builder.Append("架构：").Append(RuntimeInformation.ProcessArchitecture).Append(" / ").Append(Environment.Is64BitProcess ? "64 位" : "32 位").AppendLine();
			builder.Append("系统：").AppendLine(RuntimeInformation.OSDescription);
			builder.Append("运行库：").AppendLine(RuntimeInformation.FrameworkDescription);
			builder.Append("线程：").AppendLine(Environment.CurrentManagedThreadId.ToString(CultureInfo.InvariantCulture));

			int index = 0;
			for (Exception current = exception; current != null; current = current.InnerException, index++)
			{
				// Index 0 is labelled as the main details; later links are numbered from 1 as
				// inner exceptions.
				builder.AppendLine(index == 0 ? "异常详情：" : "内部异常 " + index + "：");
				builder.Append("类型：").AppendLine(current.GetType().FullName ?? current.GetType().Name);
				builder.Append("消息：").AppendLine(current.Message ?? string.Empty);
				// Printed as eight hex digits in two's complement, so an HResult of -1 appears as
				// 0xFFFFFFFF.
				builder.Append("HResult：0x").AppendLine(current.HResult.ToString("X8", CultureInfo.InvariantCulture));
				builder.AppendLine("堆栈：");
				builder.AppendLine(string.IsNullOrWhiteSpace(current.StackTrace) ? "（无堆栈信息）" : current.StackTrace);
			}

			builder.AppendLine("==================================================");
			builder.AppendLine();
			return builder.ToString();
		}

		private static string GetProductName()
		{
			// Uses the entry assembly when there is one, else this assembly; a missing or blank
			// title falls back to the fixed name.
			AssemblyTitleAttribute title = (Assembly.GetEntryAssembly() ?? typeof(BugLog).Assembly).GetCustomAttribute<AssemblyTitleAttribute>();
			return title == null || string.IsNullOrWhiteSpace(title.Title) ? "JalveLin 资源编辑器" : title.Title;
		}

		private static string GetVersion()
		{
			Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(BugLog).Assembly;
			// The informational version wins over the numeric assembly version when present.
			AssemblyInformationalVersionAttribute informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
			if (informational != null && !string.IsNullOrWhiteSpace(informational.InformationalVersion))
				return informational.InformationalVersion;
			Version version = assembly.GetName().Version;
			return version == null ? "未知" : version.ToString();
		}

		private static string GetBuildDate()
		{
			try
			{
				// Looked up by name through reflection. GetRawConstantValue works only for const
				// fields and throws otherwise; that exception is caught and reported as unknown.
				Type buildInfo = typeof(BugLog).Assembly.GetType("Jalvelin.Editor.BuildInfo", false);
				FieldInfo field = buildInfo == null ? null : buildInfo.GetField("BuildDate", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
				string value = field == null ? null : field.GetRawConstantValue() as string;
				return string.IsNullOrWhiteSpace(value) ? "未知" : value;
			}
			catch
			{
				return "未知";
			}
		}
	}

	/// <summary>共享弹窗的位置记忆；不改变弹窗布局。</summary>
	internal static class DialogPathCache
	{
		private static readonly object Sync = new object();
		/// <summary>
		/// Stays null until EnsureLoaded runs; keys compare case-insensitively.
		/// </summary>
		private static Dictionary<string,string> values;

		private static string CacheFile
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ETmir2Editor","dialog-paths.txt"); }
		}

		internal static string Get(string key)
		{
			EnsureLoaded();
			lock(Sync)
			{
				string value;
				// A null key is looked up as the empty string, and a missing entry returns the
				// empty string, never null.
				return values.TryGetValue(key ?? string.Empty,out value) ? value : string.Empty;
			}
		}

		internal static void Restore(TextBox input,string key)
		{
			// When no entry exists, this overwrites the box with an empty string.
			if(input!=null) input.Text=Get(key);
		}

		internal static void Set(string key,string value)
		{
			// Blank keys or values are ignored, so Set cannot clear a remembered path.
			if(string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) return;
			EnsureLoaded();
			lock(Sync)
			{
				// The trimmed value is stored, and then the whole dictionary is rewritten as one
				// key=base64 line per entry. Encoding the value keeps any '=' or line break inside
				// it from breaking the split at the first '='.
				values[key]=value.Trim();
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
					List<string> lines=new List<string>();
					foreach(KeyValuePair<string,string> pair in values)
					{
						string encoded=Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Value));
						lines.Add(pair.Key+"="+encoded);
					}
					// Write failures are swallowed, but the in-memory value stays updated for this
					// session.
					File.WriteAllLines(CacheFile,lines,new UTF8Encoding(false));
				}
				catch {}
			}
		}

		internal static string SelectFolder(IWin32Window owner,string key,string description)
		{
			string current=Get(key);
			using(FolderBrowserDialog dialog=new FolderBrowserDialog{Description=description ?? string.Empty})
			{
				// The remembered folder is used as the start only if it still exists.
				if(Directory.Exists(current)) dialog.SelectedPath=current;
				// Cancelling returns null and leaves the cache unchanged.
				if(dialog.ShowDialog(owner)!=DialogResult.OK) return null;
				Set(key,dialog.SelectedPath);
				return dialog.SelectedPath;
			}
		}

		internal static string SelectOpenFile(IWin32Window owner,string key,string filter,string title)
		{
			string current=Get(key);
			using(OpenFileDialog dialog=new OpenFileDialog{Filter=filter,Title=title ?? string.Empty})
			{
				// A remembered file opens its folder with the name preselected; a remembered
				// directory is used only as the start folder.
				if(File.Exists(current))
				{
					dialog.InitialDirectory=Path.GetDirectoryName(current);
					dialog.FileName=Path.GetFileName(current);
				}
				else if(Directory.Exists(current)) dialog.InitialDirectory=current;
				if(dialog.ShowDialog(owner)!=DialogResult.OK) return null;
				Set(key,dialog.FileName);
				return dialog.FileName;
			}
		}

		internal static string SelectSaveFile(IWin32Window owner,string key,string filter,string defaultExtension,string title)
		{
			string current=Get(key);
			using(SaveFileDialog dialog=new SaveFileDialog{Filter=filter,DefaultExt=defaultExtension,AddExtension=true,Title=title ?? string.Empty})
			{
				if(!string.IsNullOrWhiteSpace(current))
				{
					string directory=Path.GetDirectoryName(current);
					if(Directory.Exists(directory)) dialog.InitialDirectory=directory;
					// The file name is reused even when its old directory is gone.
					dialog.FileName=Path.GetFileName(current);
				}
				if(dialog.ShowDialog(owner)!=DialogResult.OK) return null;
				Set(key,dialog.FileName);
				return dialog.FileName;
			}
		}

		private static void EnsureLoaded()
		{
			lock(Sync)
			{
				// Loads once per process. The dictionary is assigned before reading, so a failed
				// read leaves an empty or partial map and is never retried.
				if(values!=null) return;
				values=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
				try
				{
					if(!File.Exists(CacheFile)) return;
					foreach(string line in File.ReadAllLines(CacheFile,Encoding.UTF8))
					{
						int split=line.IndexOf('=');
						// Skips lines with no '=' or an empty key.
						if(split<=0) continue;
						string key=line.Substring(0,split);
						string encoded=line.Substring(split+1);
						try
						{
							// A line with bad base64 is dropped alone; the rest still load.
							values[key]=Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
						}
						catch {}
					}
				}
				catch {}
			}
		}
	}
	/// <summary>GM 原生 PNG 导出：w*3 的 RGB 字节流，纯黑为透明键。</summary>
	internal static class GmPngWriter
	{
		private static readonly byte[] Signature=new byte[]{137,80,78,71,13,10,26,10};

		/// <summary>
		/// Throws on a null source. It returns false without creating the file when the image
		/// cannot be black-keyed, leaving the caller to save it another way.
		/// </summary>
		internal static bool TrySave(Bitmap source,string path)
		{
			if(source==null) throw new ArgumentNullException("source");
			byte[] filtered;
			if(!TryBuildBlackKeyRows(source,out filtered)) return false;
			byte[] compressed=GmZlib.Compress(filtered,7);
			using(System.IO.FileStream output=new System.IO.FileStream(path,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None))
			{
				output.Write(Signature,0,Signature.Length);
				byte[] header=new byte[13];
				BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0,4),source.Width);
				BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4,4),source.Height);
				// Bit depth 8 and colour type 2; bytes 10 to 12 stay zero for the compression,
				// filter and interlace methods.
				header[8]=8;
				header[9]=2; // RGB
				WriteChunk(output,"IHDR",header);
				// Six zero bytes form the 16-bit R, G, B key 0,0,0, so readers treat pure black
				// pixels as fully transparent.
				WriteChunk(output,"tRNS",new byte[6]);
				WriteChunk(output,"IDAT",compressed);
				WriteChunk(output,"IEND",Array.Empty<byte>());
			}
			return true;
		}

		/// <summary>
		/// Succeeds only if every pixel is either alpha 0 and black or alpha 255 and not black, and
		/// at least one transparent pixel exists. Semi-transparent pixels, opaque black and
		/// transparent colours all fail, since a black key cannot represent them.
		/// </summary>
		private static bool TryBuildBlackKeyRows(Bitmap source,out byte[] filtered)
		{
			Bitmap argb=source; bool dispose=false;
			if(source.PixelFormat!=PixelFormat.Format32bppArgb)
			{
				argb=new Bitmap(source.Width,source.Height,PixelFormat.Format32bppArgb);
				// SourceCopy copies alpha as-is instead of blending onto the new bitmap's
				// transparent background.
				using(Graphics graphics=Graphics.FromImage(argb)){graphics.CompositingMode=CompositingMode.SourceCopy;graphics.DrawImage(source,0,0,source.Width,source.Height);}
				dispose=true;
			}
			try
			{
				// Checked arithmetic makes oversized dimensions throw OverflowException instead of
				// wrapping.
				int rowBytes=checked(argb.Width*3);
				// Each scanline is one filter byte plus three bytes per pixel: width 100 and
				// height 2 give 301 × 2 = 602 bytes.
				filtered=new byte[checked((rowBytes+1)*argb.Height)];
				Rectangle rectangle=new Rectangle(0,0,argb.Width,argb.Height);
				BitmapData data=argb.LockBits(rectangle,ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
				try
				{
					byte[] row=new byte[checked(argb.Width*4)];
					bool keyedPixel=false;
					for(int y=0;y<argb.Height;y++)
					{
						IntPtr scan=data.Stride<0 ? IntPtr.Add(data.Scan0,(argb.Height-1-y)*-data.Stride) : IntPtr.Add(data.Scan0,y*data.Stride);
						Marshal.Copy(scan,row,0,row.Length);
						int outputIndex=y*(rowBytes+1);
						// Sub filter: each byte stores its difference from the same channel of the
						// pixel to its left, modulo 256, with left starting at zero on each row.
						// Reds 10 then 7 are stored as 10 and 253.
						filtered[outputIndex++]=1; // Sub
						byte left0=0,left1=0,left2=0;
						for(int x=0;x<argb.Width;x++)
						{
							int pixel=x*4;
							// Locked 32bpp ARGB memory is ordered B, G, R, A, and the output
							// reorders it to R, G, B.
							byte blue=row[pixel],green=row[pixel+1],red=row[pixel+2],alpha=row[pixel+3];
							if(alpha==0)
							{
								if(blue!=0 || green!=0 || red!=0) { filtered=null; return false; }
								keyedPixel=true;
							}
							else if(alpha!=255 || (blue==0 && green==0 && red==0)) { filtered=null; return false; }
							filtered[outputIndex++]=(byte)(red-left0);
							filtered[outputIndex++]=(byte)(green-left1);
							filtered[outputIndex++]=(byte)(blue-left2);
							left0=red; left1=green; left2=blue;
						}
					}
					// An image without a keyed pixel is rejected, even if every pixel is valid.
					if(!keyedPixel) { filtered=null; return false; }
					return true;
				}
				finally{argb.UnlockBits(data);}
			}
			finally{if(dispose) argb.Dispose();}
		}

		/// <summary>
		/// Chunk layout is a big-endian length, then the ASCII type, then the data, then a CRC over
		/// type and data only.
		/// </summary>
		private static void WriteChunk(System.IO.Stream stream,string type,byte[] data)
		{
			byte[] typeBytes=Encoding.ASCII.GetBytes(type);
			byte[] tmp=new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(tmp,data.Length);
			stream.Write(tmp,0,4);
			stream.Write(typeBytes,0,typeBytes.Length);
			if(data.Length>0) stream.Write(data,0,data.Length);
			uint crc=0xFFFFFFFF;
			for(int i=0;i<typeBytes.Length;i++) crc=UpdateCrc(crc,typeBytes[i]);
			for(int i=0;i<data.Length;i++) crc=UpdateCrc(crc,data[i]);
			crc^=0xFFFFFFFF;
			BinaryPrimitives.WriteUInt32BigEndian(tmp,crc);
			stream.Write(tmp,0,4);
		}

		/// <summary>
		/// Bitwise CRC-32 with the reflected polynomial 0xEDB88320; WriteChunk supplies the
		/// 0xFFFFFFFF start value and the final inversion.
		/// </summary>
		private static uint UpdateCrc(uint crc,byte value)
		{
			crc^=value;
			for(int i=0;i<8;i++) crc=(crc&1)!=0 ? 0xEDB88320U^(crc>>1) : crc>>1;
			return crc;
		}
	}

	/// <summary>导出格式选择：显式格式按大写返回；AUTO 时无透明用 BMP，有透明用 PNG。</summary>
	internal static class ImageExportFormat
	{
		internal static string Resolve(Bitmap bitmap,string requestedFormat)
		{
			// An explicit name is only uppercased, so "png" becomes "PNG"; blank, "AUTO" in any
			// case, or "自动" fall through to the transparency check.
			if(!string.IsNullOrWhiteSpace(requestedFormat) &&
			   !string.Equals(requestedFormat,"AUTO",StringComparison.OrdinalIgnoreCase) &&
			   !string.Equals(requestedFormat,"自动",StringComparison.OrdinalIgnoreCase))
				return requestedFormat.ToUpperInvariant();
			return HasTransparency(bitmap) ? "PNG" : "BMP";
		}

		/// <summary>
		/// 自动格式的透明边界以 32bpp ARGB 位图为准：alpha 小于 255 即判定为有透明像素。
		/// </summary>
		internal static bool HasTransparency(Bitmap bitmap)
		{
			// A null bitmap counts as transparent, so Resolve picks PNG.
			if(bitmap==null) return true;
			PixelFormat format=bitmap.PixelFormat;
			// Indexed formats are judged by the palette alone, so one palette entry with alpha
			// below 255 counts even if no pixel uses it.
			if((format&PixelFormat.Indexed)!=0)
			{
				ColorPalette palette=bitmap.Palette;
				for(int i=0;i<palette.Entries.Length;i++)
					if(palette.Entries[i].A<255) return true;
				return false;
			}
			// Formats without alpha return false without scanning pixels.
			if(!Bitmap.IsAlphaPixelFormat(format)) return false;
			Bitmap argb=null;
			Bitmap source=bitmap;
			// Other alpha formats are redrawn into 32bpp ARGB so the scan below can read one byte
			// per channel.
			if(format!=PixelFormat.Format32bppArgb && format!=PixelFormat.Format32bppPArgb)
			{
				argb=new Bitmap(bitmap.Width,bitmap.Height,PixelFormat.Format32bppArgb);
				using(Graphics graphics=Graphics.FromImage(argb)) graphics.DrawImage(bitmap,0,0,bitmap.Width,bitmap.Height);
				source=argb;
			}
			BitmapData data=null;
			try
			{
				// PArgb is locked in its own format; in both 32-bit layouts the alpha byte is at
				// offset 3 of each pixel.
				data=source.LockBits(new Rectangle(0,0,source.Width,source.Height),ImageLockMode.ReadOnly,source.PixelFormat);
				int rowBytes=data.Width*4;
				byte[] row=new byte[rowBytes];
				for(int y=0;y<data.Height;y++)
				{
					Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),row,0,rowBytes);
					// Starting at 3 and stepping by 4 visits only alpha bytes; the first value
					// below 255 ends the scan.
					for(int x=3;x<rowBytes;x+=4)
						if(row[x]<255) return true;
				}
				return false;
			}
			finally
			{
				if(data!=null) source.UnlockBits(data);
				if(argb!=null) argb.Dispose();
			}
		}
	}
}
