/*
 * Monitors a game's catch log during a timed tournament and writes a result file. The constructor
 * reads settings, checks the local clock against a time server, writes an encoded header and then
 * starts a FileSystemWatcher and two timers. The watcher's static handlers only set the flags red
 * and ism, or end the program on a rename or delete. timer1 polls those flags each second, has
 * readfile append new catches to the upper box and encoded records to fs, and redraws the
 * countdown. timer2 compares the system clock with its last reading and queues warnings in strwar
 * for timer1 to show. The export button parses the upper box back into an Excel sheet, so it
 * depends on the exact line formats that readfile and warn produce.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
namespace proga
{
	public unsafe partial class Form1 : Form
	{
		private string path;
		/// <summary>
		/// The full GameFile path, which readfile opens; path and filename are its directory and
		/// name, used as the watcher's Path and Filter.
		/// </summary>
		private string fileName;
		private string filename;
		private FileStream fs;
		private _SYSTEMTIME* ft;
		private _SYSTEMTIME* oldft;
		private _SYSTEMTIME* systime;
		private _SYSTEMTIME* oldsystime;
		private _SYSTEMTIME* starttime;
		private _SYSTEMTIME* time;
		private _SYSTEMTIME* restime;
		/// <summary>
		/// Catch lines built by the last readfile call, in the colon form that button3 parses back.
		/// </summary>
		private string str;
		/// <summary>
		/// Warnings queued by warn; timer1 appends them to the upper box and clears this, so each
		/// one is shown once.
		/// </summary>
		private string strwar;
		private int i;
		/// <summary>
		/// Running total of catch weights, with cnt counting catches; both grow by one step for
		/// each record written.
		/// </summary>
		private int mas;
		/// <summary>
		/// Count of game-file lines already handled, non-catch lines included; readfile skips this
		/// many on its next pass.
		/// </summary>
		private int linesRead;
		private int cnt;
		/// <summary>
		/// Tick count at construction; timer1 and the export measure elapsed play time from it in
		/// whole seconds.
		/// </summary>
		private uint tstart;
		private uint tstart2;
		private StreamWriter sw;
		private StreamReader sr;
		/// <summary>
		/// Set by OnChanged when two change events come within 300 ms, after which timer1 ends the
		/// program. It is static because the watcher handlers are static.
		/// </summary>
		private static int ism;
		/// <summary>
		/// Set by OnChanged on each change and cleared by timer1 before it reads the file.
		/// </summary>
		private static int red;
		private string gamername;
		private string turnir;
		/// <summary>
		/// Tick count of the last change event, which the next event compares against.
		/// </summary>
		private static uint oldtime;
		private FileSystemWatcher watcher;
		private int tday;
		private int tmes;
		private int tyear;
		private int thour;
		private int tmin;
		private int tsec;
		private int tss;
		private int tsm;
		private int tsh;
		/// <summary>
		/// Scratch record for one catch, reused for every line; readfile zeroes it before filling
		/// it.
		/// </summary>
		private binfile* sb;
		/// <summary>
		/// Plain header filled by the constructor; shifgen writes the encoded copy into the
		/// separate block g, and only g reaches the file.
		/// </summary>
		private general* gen;
		private sbyte* fname;
		private int numfolder;
		private string[] strfolder;
		private TextBox textBox1;
		private global::System.ComponentModel.IContainer components;
		private Timer timer1;
		private Timer timer2;
		private TextBox textBox2;
		private Button button3;
		/// <summary>
		/// Order matters: the clock check fills starttime and ft before the header copies them, and
		/// fs exists before run starts the watcher. A missing or malformed setting throws here,
		/// before the form is shown.
		/// </summary>
		public Form1()
		{
			byte* mem;
			general* g;
			byte[] bytes;
			string[] parts;
			global::System.Collections.Specialized.NameValueCollection settings;
			InitializeComponent();
			base.Closing += Form1_Cancel;
			// One zeroed native block: ft, systime, oldsystime, starttime, time, restime (16 bytes
			// each), then sb (160), gen (128) and g, the encoded header (128).
			mem = (byte*) Marshal.AllocHGlobal(512);
			Marshal.Copy(new byte[512], 0, (IntPtr) mem, 512);
			ft = (_SYSTEMTIME*) mem;
			systime = (_SYSTEMTIME*) (mem + 16);
			oldsystime = (_SYSTEMTIME*) (mem + 32);
			starttime = (_SYSTEMTIME*) (mem + 48);
			time = (_SYSTEMTIME*) (mem + 64);
			restime = (_SYSTEMTIME*) (mem + 80);
			sb = (binfile*) (mem + 96);
			gen = (general*) (mem + 256);
			g = (general*) (mem + 384);
			settings = global::System.Configuration.ConfigurationManager.AppSettings;
			gamername = settings["GamerName"];
			turnir = settings["Turnir"];
			// Date is read as three dot-separated integers in day, month, year order; fewer than
			// three parts throws IndexOutOfRangeException.
			parts = settings["Date"].Split('.');
			tday = global::System.Convert.ToInt32(parts[0]);
			tmes = global::System.Convert.ToInt32(parts[1]);
			tyear = global::System.Convert.ToInt32(parts[2]);
			// Duration is h:m:s, so 1:30:00 gives tsh 1, tsm 30 and tss 0, stored in the header as
			// 5400 seconds.
			parts = settings["Duration"].Split(':');
			tsh = global::System.Convert.ToInt32(parts[0]);
			tsm = global::System.Convert.ToInt32(parts[1]);
			tss = global::System.Convert.ToInt32(parts[2]);
			fileName = settings["GameFile"];
			path = Path.GetDirectoryName(fileName);
			filename = Path.GetFileName(fileName);
			// The clock check: the system time must be within a minute of the time server's.
			Module1.GetLocalTime(starttime);
			// GetTime fills only the hour, minute and second of ft, so its date fields keep their
			// zeroes.
			if (GetTime(ft) == 1) 
			{
				// A failed GetTime may have written part of ft; the header then holds 0.
				Marshal.Copy(new byte[sizeof(_SYSTEMTIME)], 0, (IntPtr) ft, sizeof(_SYSTEMTIME));
				warn("Нет связи с сервером времени", starttime);
			}
			else 
			{
				Module1.GetLocalTime(systime);
				// minus returns 1 when its first time equals its second or is one minute later, so
				// trying both orders accepts a gap of up to a minute either way. For example, a
				// system time of 10:07 against a server time of 10:05 fails both calls and warns.
				if (minus(systime, ft, restime) == 0 && minus(ft, systime, restime) == 0) 
				{
					warn("Системное время не совпадает с временем сервера", systime);
				}
			}
			// oldsystime starts as the start time, so timer2's first comparison is made against
			// it.
			pris(oldsystime, starttime);
			// The header: tournament, start time and server time, then the encoded copy is written.
			*(int*)((byte*)gen + 4) = tday;
			*(int*)((byte*)gen + 8) = tmes;
			*(int*)((byte*)gen + 12) = tyear;
			*(int*)((byte*)gen + 16) = tsh * 3600 + tsm * 60 + tss;
			*(int*)((byte*)gen + 20) = *(ushort*)starttime;
			*(int*)((byte*)gen + 24) = *(ushort*)((byte*)starttime + 2);
			*(int*)((byte*)gen + 28) = *(ushort*)((byte*)starttime + 6);
			*(int*)((byte*)gen + 32) = *(ushort*)((byte*)starttime + 8);
			*(int*)((byte*)gen + 36) = *(ushort*)((byte*)starttime + 10);
			*(int*)((byte*)gen + 40) = *(ushort*)((byte*)starttime + 12);
			*(int*)((byte*)gen + 44) = *(ushort*)((byte*)ft + 8);
			*(int*)((byte*)gen + 48) = *(ushort*)((byte*)ft + 10);
			*(int*)((byte*)gen + 52) = *(ushort*)((byte*)ft + 12);
			// Each name takes at most 30 bytes, 56..85 and 87..116, which leaves bytes 86 and 117
			// zero as terminators.
			ansi(gamername, (byte*)gen + 56, 30);
			ansi(turnir, (byte*)gen + 87, 30);
			shifgen(g);
			// FileMode.Create truncates an existing result file, and FileShare.Read lets other
			// programs read it while it is open.
			fs = new FileStream(settings["ResultFile"], FileMode.Create, FileAccess.Write, FileShare.Read);
			bytes = new byte[sizeof(general)];
			Marshal.Copy((IntPtr) g, bytes, 0, sizeof(general));
			fs.Write(bytes, 0, sizeof(general));
			fs.Flush();
			// The watcher starts only after the header is written, so every record follows the
			// header in fs.
			run();
			tstart = Module1.GetTickCount();
			// One direct call fills the lower box at once instead of after the first second.
			timer1_Tick(this, global::System.EventArgs.Empty);
			timer1.Enabled = true;
			timer2.Enabled = true;
		}
		/// <summary>
		/// Copies at most max ANSI bytes of s to a zeroed field, which keeps it zero terminated.
		/// </summary>
		private static void ansi(string s, byte* to, int max)
		{
			byte[] bytes;
			// The bytes come from Encoding.Default, so the field contents depend on the platform's
			// default code page; a null s throws ArgumentNullException.
			bytes = global::System.Text.Encoding.Default.GetBytes(s);
			Marshal.Copy(bytes, 0, (IntPtr) to, Math.Min(bytes.Length, max));
		}
		/// <summary>
		/// Adds a warning line, text:h-m with the hour and minute of t, for timer1 to show.
		/// </summary>
		private void warn(string text, _SYSTEMTIME* t)
		{
			// The hour and minute are joined by '-' rather than ':', so button3 splits a warning
			// line into exactly two fields, for example "...изменено:14-5".
			strwar = strwar + text + ":" + (*(ushort*)((byte*)t + 8)).ToString() + "-" + (*(ushort*)((byte*)t + 10)).ToString() + Environment.NewLine;
		}
		public int run()
		{
			watcher = new FileSystemWatcher();
			watcher.Path = path;
			// Watches only the game file through Filter. Created shares the change handler, so
			// recreating the file counts as a write. LastAccess stays out: under Mono any read of
			// the file, readfile's own included, would raise Changed.
			watcher.NotifyFilter = global::System.IO.NotifyFilters.FileName | global::System.IO.NotifyFilters.DirectoryName | global::System.IO.NotifyFilters.LastWrite;
			watcher.Filter = filename;
			watcher.Changed += OnChanged;
			watcher.Created += OnChanged;
			watcher.Deleted += OnDelete;
			watcher.Renamed += OnRenamed;
			watcher.EnableRaisingEvents = true;
			
		return 0;
		}
		
		/// <summary>
		/// This runs on a watcher thread, not the UI thread, so it only sets static flags for
		/// timer1. Events at ticks 5000 and 5120 give a difference of 120 and set ism. The unsigned
		/// difference stays correct when the tick count wraps around.
		/// </summary>
		public static void OnChanged(object source, FileSystemEventArgs e)
		{
			uint time;
			time = Module1.GetTickCount ();
			red = 1;
			if (time - oldtime < 300) 
			{
				ism = 1;
			}
		oldtime = time;
		}
		/// <summary>
		/// Renaming the game file ends the program at once, passing 1 to Module1.exit; OnDelete
		/// does the same for a deletion.
		/// </summary>
		public static void OnRenamed(object source, RenamedEventArgs e)
		{
			MessageBox.Show("Файл был переименован");
			Module1.exit(1);
		}
		public static void OnDelete(object source, FileSystemEventArgs e)
		{
			MessageBox.Show("Файл был удален");
			Module1.exit(1);
		}
		public static void OnCreate(object source, FileSystemEventArgs e)
		{
			MessageBox.Show("Создан новый файл");
		}
		

		private void DisposeComponents()
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		/// <summary>
		/// Builds the fixed-size window: the upper box for catches and warnings, the lower box for
		/// status, and the export button. timer2 gets no Interval here, so it keeps the Timer
		/// default of 100 ms.
		/// </summary>
		private void InitializeComponent()
		{
			global::System.ComponentModel.ComponentResourceManager resources;
			components = new global::System.ComponentModel.Container();
			resources = new global::System.ComponentModel.ComponentResourceManager(typeof(global::proga.Form1));
			timer1 = new Timer(components);
			textBox1 = new TextBox();
			timer2 = new Timer(components);
			textBox2 = new TextBox();
			button3 = new Button();
			base.SuspendLayout();
			timer1.Interval = 1000;
			timer1.Tick += timer1_Tick;
			textBox1.BackColor = global::System.Drawing.SystemColors.ButtonHighlight;
			textBox1.HideSelection = false;
			textBox1.ImeMode = global::System.Windows.Forms.ImeMode.NoControl;
			textBox1.Location = new global::System.Drawing.Point(12, 52);
			textBox1.Multiline = true;
			textBox1.Name = "textBox1";
			textBox1.ReadOnly = true;
			textBox1.ScrollBars = global::System.Windows.Forms.ScrollBars.Vertical;
			textBox1.Size = new global::System.Drawing.Size(593, 314);
			textBox1.TabIndex = 3;
			timer2.Tick += timer2_Tick;
			textBox2.BackColor = global::System.Drawing.SystemColors.ControlLightLight;
			textBox2.HideSelection = false;
			textBox2.ImeMode = global::System.Windows.Forms.ImeMode.NoControl;
			textBox2.Location = new global::System.Drawing.Point(12, 372);
			textBox2.Multiline = true;
			textBox2.Name = "textBox2";
			textBox2.ReadOnly = true;
			textBox2.Size = new global::System.Drawing.Size(593, 141);
			textBox2.TabIndex = 3;
			button3.Location = new global::System.Drawing.Point(12, 12);
			button3.Name = "button3";
			button3.Size = new global::System.Drawing.Size(120, 23);
			button3.TabIndex = 4;
			button3.Text = "Экспорт в эксель";
			button3.UseVisualStyleBackColor = true;
			button3.Click += button3_Click;
			base.AutoScaleDimensions = new global::System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new global::System.Drawing.Size(642, 543);
			base.Controls.Add(button3);
			base.Controls.Add(textBox2);
			base.Controls.Add(textBox1);
			base.Icon = (global::System.Drawing.Icon) resources.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MaximumSize = new global::System.Drawing.Size(650, 570);
			base.MinimumSize = new global::System.Drawing.Size(650, 570);
			base.Name = "Form1";
			base.Text = "GalbeNo v. 1.1";
			base.ResumeLayout(false);
			base.PerformLayout();
		}
		
		/// <summary>
		/// Runs on the UI thread once a second. On an outside edit, both timers stop before the
		/// message appears, so no tick runs while it is shown.
		/// </summary>
		private void timer1_Tick(object sender, global::System.EventArgs e)
		{
			uint ts;
			uint elapsed;
			uint left;
			if (ism != 0) 
			{
				timer1.Enabled = false;
				timer2.Enabled = false;
				MessageBox.Show("Файл был отредактирован вне игры, программа закрывается без сохранения", "GalbeNo");
				Module1.exit(0);
			}
			if (red != 0) 
			{
				// Clearing red before the read means a change that arrives during readfile sets it
				// again and is read on the next tick.
				red = 0;
				readfile();
				// The text is rebuilt by concatenation, so the box grows for the whole session,
				// and button3 later reads it back.
				textBox1.Text = textBox1.Text + str;
				textBox1.SelectionStart = textBox1.Text.Length;
				textBox1.ScrollToCaret();
				textBox1.Refresh();
			}
			// Warnings are placed after the catches read in the same tick.
			textBox1.Text = textBox1.Text + strwar;
			strwar = "";
			// Elapsed seconds are split into h:m:s in time; 3725 s gives 1 hour, 2 minutes and 5
			// seconds.
			ts = (Module1.GetTickCount() - tstart) / 1000;
			elapsed = ts;
			*(short*)((byte*)time + 12) = (short) (ts % 60);
			ts = ts / 60;
			*(short*)((byte*)time + 10) = (short) (ts % 60);
			ts = ts / 60;
			*(short*)((byte*)time + 8) = (short) ts;
			textBox2.Text = "Игрок: " + gamername + Environment.NewLine + "Турнир: " + turnir + Environment.NewLine + "Дата проведения турнира:" + tday.ToString() + "." + tmes.ToString() + "." + tyear.ToString() + Environment.NewLine;
			// Remaining time is the duration minus elapsed seconds: with 5400 s and 3725 elapsed,
			// 1675 s is shown as 0:27:55, without zero padding. Once elapsed reaches the duration,
			// both timers stop and no further reads or clock checks happen.
			left = (uint) (tsh * 3600 + tsm * 60 + tss);
			if (left > elapsed) 
			{
				left = left - elapsed;
				tsec = (int) (left % 60);
				left = left / 60;
				tmin = (int) (left % 60);
				left = left / 60;
				thour = (int) left;
				textBox2.Text = textBox2.Text + "Оставшееся время:" + thour.ToString() + ":" + tmin.ToString() + ":" + tsec.ToString() + Environment.NewLine;
			}
			else 
			{
				textBox2.Text = textBox2.Text + "Время проведения турнира закончилось" + Environment.NewLine;
				timer1.Enabled = false;
				timer2.Enabled = false;
			}
			textBox2.Text = textBox2.Text + "Всего поймано:" + cnt.ToString() + Environment.NewLine + "Общий вес: " + mas.ToString() + Environment.NewLine + Environment.NewLine + "Общее время в игре: " + (*(ushort*)((byte*)time + 8)).ToString() + ":" + (*(ushort*)((byte*)time + 10)).ToString() + ":" + (*(ushort*)((byte*)time + 12)).ToString();
		}
		/// <summary>
		/// Reads the lines added to the game file since the last call, counted by linesRead.
		/// Each catch goes into str as a line of the upper box and into fs as an encoded record.
		/// </summary>
		private void readfile()
		{
			string line;
			string[] fields;
			string[] gameTime;
			byte[] bytes;
			int n;
			int weight;
			str = "";
			Module1.GetLocalTime(systime);
			// Opened shared and closed again, so the game can go on writing.
			sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
			// n counts every line, catch or not, and linesRead is set to it at the end, so lines
			// are matched by position only.
			for (n = 0; (line = sr.ReadLine()) != null; n++) 
			{
				// name;weight;bait;base;location;number;hh:mm;depth, anything else is not a catch.
				fields = line.Split(';');
				// Lines already read, and lines with other than eight fields, are skipped, but
				// they still count towards linesRead.
				if (n < linesRead || fields.Length != 8) 
				{
					continue;
				}
				gameTime = fields[6].Split(':');
				// Weight and the other numeric fields go through Convert.ToInt32, which throws
				// FormatException on non-numeric text.
				weight = global::System.Convert.ToInt32(fields[1]);
				// Zeroing first keeps every string field zero-terminated and the gaps zero before
				// shif changes them.
				Marshal.Copy(new byte[sizeof(binfile)], 0, (IntPtr) sb, sizeof(binfile));
				// Each string field keeps at most 29 bytes of its 30-byte slot.
				ansi(fields[0], (byte*)sb + 1, 29);
				ansi(fields[2], (byte*)sb + 40, 29);
				ansi(fields[3], (byte*)sb + 70, 29);
				ansi(fields[4], (byte*)sb + 100, 29);
				*(double*)((byte*)sb + 32) = weight;
				*(int*)((byte*)sb + 132) = global::System.Convert.ToInt32(fields[5]);
				*(int*)((byte*)sb + 136) = global::System.Convert.ToInt32(fields[7]);
				*(int*)((byte*)sb + 140) = global::System.Convert.ToInt32(gameTime[0]);
				*(int*)((byte*)sb + 144) = global::System.Convert.ToInt32(gameTime[1]);
				*(int*)((byte*)sb + 148) = *(ushort*)((byte*)systime + 8);
				*(int*)((byte*)sb + 152) = *(ushort*)((byte*)systime + 10);
				// Times use '-' in place of ':'. For example, "Pike;1200;worm;B1;Lake;5;14:30;3"
				// read at 10:05 gives "Pike:1200:worm:B1:Lake:5:14-30:3:10-5", which is nine
				// fields for button3.
				str = str + fields[0] + ":" + weight.ToString() + ":" + fields[2] + ":" + fields[3] + ":" + fields[4] + ":" + (*(int*)((byte*)sb + 132)).ToString() + ":" + (*(int*)((byte*)sb + 140)).ToString() + "-" + (*(int*)((byte*)sb + 144)).ToString() + ":" + (*(int*)((byte*)sb + 136)).ToString() + ":" + (*(int*)((byte*)sb + 148)).ToString() + "-" + (*(int*)((byte*)sb + 152)).ToString() + Environment.NewLine;
				cnt = cnt + 1;
				mas = mas + weight;
				// shif changes sb in place, so encoding comes only after the display line and
				// totals have taken the plain values.
				shif();
				bytes = new byte[sizeof(binfile)];
				Marshal.Copy((IntPtr) sb, bytes, 0, sizeof(binfile));
				fs.Write(bytes, 0, sizeof(binfile));
				fs.Flush();
			}
			linesRead = n;
			sr.Close();
		}
		/// <summary>
		/// Watches the system clock: a change other than the clock running on by up to a minute
		/// adds a warning.
		/// </summary>
		private void timer2_Tick(object sender, global::System.EventArgs e)
		{
			Module1.GetLocalTime(systime);
			// srdat returns 1 only when the day, month, year, hour, minute and second all match,
			// so the check runs once for each change of the second.
			if (srdat(systime, oldsystime) == 0) 
			{
				// With the clock running normally, the new reading is in the same minute or the
				// next one, such as 10:05:59 then 10:06:00. A jump to 10:08 fails and warns, and
				// so does a step back of a minute.
				if (minus(systime, oldsystime, restime) == 0) 
				{
					warn("Системное время было изменено", systime);
				}
				// The last reading is kept even after a warning, so one jump warns only once.
				pris(oldsystime, systime);
			}
		}
		/// <summary>
		/// Compares the day, month, year, hour, minute and second at offsets 6, 2, 0, 8, 10 and 12,
		/// ignoring offsets 4 and 14.
		/// </summary>
		private int srdat(_SYSTEMTIME* t1, _SYSTEMTIME* t2)
		{
			if (*(ushort*)((byte*)t1 + 6) == *(ushort*)((byte*)t2 + 6) && *(ushort*)((byte*)t1 + 2) == *(ushort*)((byte*)t2 + 2) && *(ushort*)t1 == *(ushort*)t2 && *(ushort*)((byte*)t1 + 8) == *(ushort*)((byte*)t2 + 8) && *(ushort*)((byte*)t1 + 10) == *(ushort*)((byte*)t2 + 10) && *(ushort*)((byte*)t1 + 12) == *(ushort*)((byte*)t2 + 12))
			{
				return 1;
			}
			return 0;
		}
		/// <summary>
		/// Copies t2 into t1 field by field, leaving offset 4 of t1 as it was.
		/// </summary>
		private void pris(_SYSTEMTIME* t1, _SYSTEMTIME* t2)
		{
			*(ushort*)((byte*)t1 + 6) = *(ushort*)((byte*)t2 + 6);
			*(ushort*)((byte*)t1 + 2) = *(ushort*)((byte*)t2 + 2);
			*(ushort*)t1 = *(ushort*)t2;
			*(ushort*)((byte*)t1 + 8) = *(ushort*)((byte*)t2 + 8);
			*(ushort*)((byte*)t1 + 10) = *(ushort*)((byte*)t2 + 10);
			*(ushort*)((byte*)t1 + 12) = *(ushort*)((byte*)t2 + 12);
			*(ushort*)((byte*)t1 + 14) = *(ushort*)((byte*)t2 + 14);
		}
		private int abs(int a)
		{
			if (a > 0)
			{
				return a;
			}
			return - a;
		}
		/// <summary>
		/// Seconds are not compared, so 10:05:00 and 10:05:59 count as the same. With equal hours,
		/// a minute that is equal, one more, or 0 after 59 returns 1. An hour change passes only
		/// from minute 59 to 0, as in 10:59 to 11:00 or 23:59 to 0:00.
		/// </summary>
		private int minus(_SYSTEMTIME* t1, _SYSTEMTIME* t2, _SYSTEMTIME* res)
		{
			if (*(ushort*)((byte*)t1 + 8) - *(ushort*)((byte*)t2 + 8) == 0 || (*(ushort*)((byte*)t1 + 8) - *(ushort*)((byte*)t2 + 8) == 1 || 23 == *(ushort*)((byte*)t2 + 8) && 0 == *(ushort*)((byte*)t1 + 8)) && (59 == *(ushort*)((byte*)t2 + 10) && 0 == *(ushort*)((byte*)t1 + 10)))
			{
				if (*(ushort*)((byte*)t1 + 10) - *(ushort*)((byte*)t2 + 10) == 0 || *(ushort*)((byte*)t1 + 10) - *(ushort*)((byte*)t2 + 10) == 1 || *(ushort*)((byte*)t2 + 10) == 59 && *(ushort*)((byte*)t1 + 10) == 0)
				{
					return 1;
				}
			}
			return 0;
		}
		/// <summary>
		/// Puts a fresh key for each record, rand()+1 kept to its low byte, at offset 0, then
		/// shifts each field by it or by fixed amounts. The 30-byte loops also shift the zero
		/// padding after each string, and byte sums wrap within a byte.
		/// </summary>
		private void shif()
		{
			*(sbyte*)sb = (sbyte) (Module1.rand() + 1);
			int i;
			for (i = 0; i < 30; i++) 
			{
				*((sbyte*)sb + 1 + i) += (sbyte) (*(sbyte*)sb * 75);
				*((sbyte*)sb + 100 + i) += 11;
				*((sbyte*)sb + 70 + i) += 11;
				*((sbyte*)sb + 40 + i) += (sbyte) (*(sbyte*)sb * 111);
			}
			*(int*)((byte*)sb + 140) += *(sbyte*)sb;
			*(int*)((byte*)sb + 144) += *(sbyte*)sb;
			*(int*)((byte*)sb + 148) += *(sbyte*)sb;
			*(int*)((byte*)sb + 152) += *(sbyte*)sb;
			*(double*)((byte*)sb + 32) += (*(sbyte*)sb << 1) * 3100;
			*(int*)((byte*)sb + 132) += 10;
			*(int*)((byte*)sb + 132) ^= 3841;
		}
		/// <summary>
		/// Writes the encoded header into g from gen. One rand() key goes at offset 0, and the date
		/// and duration at 4..16 are mixed with it by add, xor and subtract. The times at 20..52
		/// are copied unchanged, and each name byte is shifted by key*65 or key*33, truncated to a
		/// byte.
		/// </summary>
		private void shifgen(general* g)
		{
			*(int*)g = Module1.rand();
			*(int*)((byte*)g + 4) = *(int*)((byte*)gen + 4) + *(int*)g;
			*(int*)((byte*)g + 8) = *(int*)((byte*)gen + 8) ^ *(int*)g;
			*(int*)((byte*)g + 12) = *(int*)((byte*)gen + 12) - *(int*)g;
			*(int*)((byte*)g + 16) = *(int*)((byte*)gen + 16) + *(int*)g;
			*(int*)((byte*)g + 28) = *(int*)((byte*)gen + 28);
			*(int*)((byte*)g + 24) = *(int*)((byte*)gen + 24);
			*(int*)((byte*)g + 20) = *(int*)((byte*)gen + 20);
			*(int*)((byte*)g + 32) = *(int*)((byte*)gen + 32);
			*(int*)((byte*)g + 36) = *(int*)((byte*)gen + 36);
			*(int*)((byte*)g + 40) = *(int*)((byte*)gen + 40);
			*(int*)((byte*)g + 44) = *(int*)((byte*)gen + 44);
			*(int*)((byte*)g + 48) = *(int*)((byte*)gen + 48);
			*(int*)((byte*)g + 52) = *(int*)((byte*)gen + 52);
			*((byte*)g + 124) = *((byte*)gen + 124);
			int i;
			for (i = 0; i < 30; i++) 
			{
				*((sbyte*)g + 56 + i) = (sbyte) (*((sbyte*)gen + 56 + i) + *(int*)g * 65);
				*((sbyte*)g + 87 + i) = (sbyte) (*((sbyte*)gen + 87 + i) + *(int*)g * 33);
			}
			*(int*)((byte*)g + 120) = *(int*)((byte*)gen + 120);
		}
		/// <summary>
		/// Adds 100 to each byte up to the first zero, which stays, so the string's length is kept.
		/// </summary>
		private void shifinf(sbyte* info)
		{
			int i;
			for (i = 0; *(info + i) != 0; i++) 
			{
				*(info + i) += 100;
			}
		}
		/// <summary>
		/// Line i of the upper box goes to row i+11, so skipped lines leave empty rows. The final
		/// split part is left out because the box text ends with a newline, which makes that part
		/// empty.
		/// </summary>
		private void button3_Click(object sender, global::System.EventArgs e)
		{
			object objAppl;
			object[] visibleArgs;
			object objBooks;
			object objBook;
			object objSheets;
			object objSheet;
			object objCells;
			object objRange;
			string[] lines;
			string[] fields;
			string[] warningTime;
			char[] colonSeparators;
			char[] dashSeparators;
			string[] hourMinute;
			string row;
			int i;
			int minutes;
			uint elapsed;
			// Starts Excel on Windows; under Mono it finds a class with this ProgId beside the program.
			objAppl = global::Microsoft.VisualBasic.Interaction.CreateObject("Excel.Application", "");
			visibleArgs = new object[] { 1 };
			objBooks = objAppl.GetType().InvokeMember("Workbooks", BindingFlags.GetProperty, null, objAppl, null);
			objBook = objBooks.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, objBooks, null);
			objSheets = objBook.GetType().InvokeMember("Worksheets", BindingFlags.GetProperty, null, objBook, null);
			objSheet = objSheets.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, objSheets, new object[] { 1 });
			objSheet = objSheets.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, objSheets, new object[] { "Лист1" });
			SetCell(objSheet, "A1", "Имя игрока");
			SetCell(objSheet, "A2", "Название турнира");
			SetCell(objSheet, "A3", "Дата турнира");
			SetCell(objSheet, "A4", "Продолжительность турнира");
			SetCell(objSheet, "A5", "Всего поймано");
			SetCell(objSheet, "A6", "Общий вес");
			SetCell(objSheet, "A7", "Время в игре");
			SetCell(objSheet, "B1", gamername);
			SetCell(objSheet, "B2", turnir);
			SetCell(objSheet, "B3", tday.ToString() + ":" + tmes.ToString() + ":" + tyear.ToString());
			SetCell(objSheet, "B4", tsh.ToString() + ":" + tsm.ToString() + ":" + tss.ToString());
			SetCell(objSheet, "B5", global::System.Convert.ToString(cnt));
			SetCell(objSheet, "B6", global::System.Convert.ToString(mas));
			// B7 gets the whole hours and minutes of elapsed time, so 3725 s gives "1:2".
			elapsed = (Module1.GetTickCount() - tstart) / 1000;
			elapsed = elapsed / 60;
			minutes = (int) (elapsed % 60);
			elapsed = elapsed / 60;
			SetCell(objSheet, "B7", elapsed.ToString() + ":" + minutes.ToString());
			SetBold(objSheet, "A1:A7");
			SetCell(objSheet, "A10", "Название рыбы");
			SetCell(objSheet, "B10", "Вес рыбы");
			SetCell(objSheet, "C10", "Наживка");
			SetCell(objSheet, "D10", "База");
			SetCell(objSheet, "E10", "Локация");
			SetCell(objSheet, "F10", "Номер рыбы в игре");
			SetCell(objSheet, "G10", "Время в игре");
			SetCell(objSheet, "H10", "Глубина поимки");
			SetCell(objSheet, "I10", "Системное время");
			SetBold(objSheet, "A10:I10");
			
			colonSeparators = new char[] { ':' };
			dashSeparators = new char[] { '-' };

			lines = textBox1.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
			for (i = 0; i < lines.Length - 1; i++) 
			{
				// RemoveEmptyEntries drops empty parts, so a catch with an empty name or bait ends
				// up with fewer than nine fields and is skipped.
				fields = lines[i].Split(colonSeparators, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length != 9 && fields.Length != 2) 
				{
					continue;
				}
				row = global::System.Convert.ToString(i + 11);
				SetCell(objSheet, "A" + row, fields[0]);
				if (fields.Length == 2) 
				{
					// The time parts in the text use '-' instead of ':' so they do not split the
					// line. Here they are rejoined with ':'. A part without '-' makes warningTime[1]
					// throw.
					warningTime = fields[1].Split(dashSeparators, StringSplitOptions.None);
					SetCell(objSheet, "I" + row, warningTime[0] + ":" + warningTime[1]);
				}
				else 
				{
					SetCell(objSheet, "B" + row, fields[1]);
					SetCell(objSheet, "C" + row, fields[2]);
					SetCell(objSheet, "D" + row, fields[3]);
					SetCell(objSheet, "E" + row, fields[4]);
					SetCell(objSheet, "F" + row, fields[5]);
					hourMinute = fields[6].Split(dashSeparators, StringSplitOptions.None);
					SetCell(objSheet, "G" + row, hourMinute[0] + ":" + hourMinute[1]);
					SetCell(objSheet, "H" + row, fields[7]);
					hourMinute = fields[8].Split(dashSeparators, StringSplitOptions.None);
					SetCell(objSheet, "I" + row, hourMinute[0] + ":" + hourMinute[1]);
				}
			}
			objCells = objSheet.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, objSheet, null);
			objRange = objCells.GetType().InvokeMember("EntireColumn", BindingFlags.GetProperty, null, objCells, null);
			objRange.GetType().InvokeMember("AutoFit", BindingFlags.GetProperty, null, objRange, null);
			// Excel is shown only after the sheet has been filled.
			objAppl.GetType().InvokeMember("Visible", BindingFlags.SetProperty, null, objAppl, visibleArgs);
			// Only the application object is released, and only when it is a COM object. The
			// workbook, sheet and range objects are left to the runtime.
			if (Marshal.IsComObject(objAppl)) 
			{
				Marshal.ReleaseComObject(objAppl);
			}
		}
		/// <summary>
		/// Sets Range(address).Value through late binding, so a missing member shows up only at run
		/// time as an exception from InvokeMember.
		/// </summary>
		private static void SetCell(object objSheet, string address, object value)
		{
			object objRange;
			objRange = objSheet.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objSheet, new object[] { address });
			objRange.GetType().InvokeMember("Value", BindingFlags.SetProperty, null, objRange, new object[] { value });
		}
		private static void SetBold(object objSheet, string address)
		{
			object objRange;
			object objFont;
			objRange = objSheet.GetType().InvokeMember("Range", BindingFlags.GetProperty, null, objSheet, new object[] { address });
			objFont = objRange.GetType().InvokeMember("Font", BindingFlags.GetProperty, null, objRange, null);
			objFont.GetType().InvokeMember("Bold", BindingFlags.SetProperty, null, objFont, new object[] { true });
		}
		/// <summary>
		/// Handles Closing, and only a Yes answer lets the form close.
		/// </summary>
		private void Form1_Cancel(object sender, global::System.ComponentModel.CancelEventArgs e)
		{
			DialogResult answer;
			answer = MessageBox.Show(this, "Закрыть программу", "GalbeNo", MessageBoxButtons.YesNo);
			if (answer == DialogResult.Yes) 
			{
				e.Cancel = false;
			}
			else 
			{
				e.Cancel = true;
			}
		}
		/// <summary>
		/// Adds rand()+i to each of the len bytes, wrapping within a byte, and returns that key.
		/// </summary>
		private int shifstr(sbyte* str, int len)
		{
			int rand;
			int i;
			rand = Module1.rand();
			for (i = 0; i < len; i++) 
			{
				*(str + i) += (sbyte) (rand + i);
			}
			return rand;
		}
		/// <summary>
		/// Reads the reply from port 13 of the TimeServer host and takes the third space-separated
		/// word as h:m:s. The hour is moved on by 4 and wrapped, so 21:30:05 becomes 1:30:05. Any
		/// exception, from connecting, a short reply or a non-numeric part, returns 1, and the
		/// finally block closes the reader and the client on both paths.
		/// </summary>
		private int GetTime(_SYSTEMTIME* time)
		{
			System.Net.Sockets.TcpClient tcpClient = null;
			StreamReader strReader;
			string reply;
			char[] spaceSeparators;
			char[] colonSeparators;
			string[] elements;
			strReader = null;
			try
			{
				tcpClient = new System.Net.Sockets.TcpClient(global::System.Configuration.ConfigurationManager.AppSettings["TimeServer"], 13);
				strReader = new StreamReader(tcpClient.GetStream());
				reply = strReader.ReadToEnd();
				spaceSeparators = new char[] { ' ' };

				elements = reply.Split(spaceSeparators, StringSplitOptions.None);
				colonSeparators = new char[] { ':' };

				elements = elements[2].Split(colonSeparators, StringSplitOptions.None);
				*(short*)((byte*)time + 8) = (short) global::System.Convert.ToInt32(elements[0]);
				*(short*)((byte*)time + 10) = (short) global::System.Convert.ToInt32(elements[1]);
				*(short*)((byte*)time + 12) = (short) global::System.Convert.ToInt32(elements[2]);
				*(short*)((byte*)time + 8) = (short) (*(ushort*)((byte*)time + 8) + 4);
				if (*(ushort*)((byte*)time + 8) > 23) 
				{
					*(short*)((byte*)time + 8) = (short) (*(ushort*)((byte*)time + 8) - 24);
				}
			}
			catch (Exception)
			{
				return 1;
			}
			finally
			{
				if (strReader != null) 
				{
					strReader.Close();
				}
				if (tcpClient != null) 
				{
					tcpClient.Close();
				}
			}
		return 0;
		}
		/// <summary>
		/// Components are disposed only on an explicit Dispose, and base.Dispose still runs if that
		/// throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else 
			{
				base.Dispose(false);
			}
		}
	}
}
