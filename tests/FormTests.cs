/*
 * Runs the real Form1 in a fresh application domain for each test and checks what it shows and
 * writes. Run copies the current config, rewrites the GameFile, ResultFile and any given keys so
 * they point into a new temp folder, and calls the test body inside that domain. Dir reads the
 * folder back from the domain's data. The static form is separate in each domain. Until pumps
 * messages so the form's timers keep firing while a test waits. The tests cover the start text,
 * reading and recording catches, the clock check against local listeners on port 13, and the sheet
 * export.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using proga;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalbeNo.Tests
{
	// Each test runs the real form in an application domain of its own, whose config points the
	// game file and the results file into a new folder and sets the given settings.
	public class FormTests
	{
		private static Form1 form;

		private static void Run(CrossAppDomainDelegate body, params string[] settings)
		{
			// A GUID folder gives each run its own empty catches file and no result file yet.
			string dir = Path.Combine(Path.GetTempPath(), "galbeno-" + Guid.NewGuid().ToString("N"));
			string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "catches.txt"), "");
			// Settings are flat key and value pairs. The file paths come first, so a caller's pair
			// for the same key is applied after them.
			settings = new[] { "GameFile", Path.Combine(dir, "catches.txt"), "ResultFile", Path.Combine(dir, "result.gbn") }.Concat(settings).ToArray();
			for (int i = 0; i < settings.Length; i += 2)
			{
				// Only keys already in the config are changed. A key the config lacks is never
				// added.
				config = Regex.Replace(config, "key=\"" + settings[i] + "\" value=\"[^\"]*\"", "key=\"" + settings[i] + "\" value=\"" + settings[i + 1] + "\"");
			}
			File.WriteAllText(Path.Combine(dir, "GalbeNo.config"), config);
			// The same ApplicationBase lets the new domain load the same assemblies, while the
			// rewritten file becomes its config.
			AppDomain domain = AppDomain.CreateDomain(dir, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.Combine(dir, "GalbeNo.config") });
			// Set before DoCallBack so Dir can find the folder inside the domain.
			domain.SetData("dir", dir);
			domain.DoCallBack(body);
		}

		private static string Dir(string name) => Path.Combine((string) AppDomain.CurrentDomain.GetData("dir"), name);

		private static string Text(string box) => form.Controls[box].Text;

		private static void Start()
		{
			form = new Form1();
			form.Show();
		}

		// Pumps the form's messages until done holds or ms pass.
		private static void Until(Func<bool> done, int ms = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			// On timeout this just returns. The assertions that follow report the failure.
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		// Appends a line as the game does, more than 300 ms after the last change.
		private static void Append(string line)
		{
			// Waits 400 ms while still pumping messages, so the form's ticks run before the file
			// changes.
			Until(() => false, 400);
			File.AppendAllText(Dir("catches.txt"), line + "\r\n");
		}

		[Fact]
		public void StartShowsSettingsAndTimeLeftUntilTheTournamentEnds()
		{
			Run(() =>
			{
				Start();
				// With Duration 0:0:2, either one or two seconds are left at the first display,
				// hence [12].
				Assert.Matches("^Игрок: Иван\r?\nТурнир: Кубок осени\r?\nДата проведения турнира:13\\.12\\.2026\r?\nОставшееся время:0:0:[12]\r?\nВсего поймано:0", Text("textBox2"));
				// A fresh result file is 128 bytes. Each recorded catch adds 160, so two catches
				// give 448.
				Assert.Equal(128, new FileInfo(Dir("result.gbn")).Length);
				Until(() => Text("textBox2").Contains("Время проведения турнира закончилось"));
				string last = Text("textBox2");
				Assert.Contains("Время проведения турнира закончилось", last);
				// After the end message, 1.5 s with no change shows that the display stops
				// updating.
				Until(() => false, 1500);
				Assert.Equal(last, Text("textBox2"));
			}, "Duration", "0:0:2");
		}

		[Fact]
		public void CatchesAreListedCountedAndRecorded()
		{
			Run(() =>
			{
				// Set to null first so the lambda can refer to itself when unsubscribing.
				EventHandler write = null;
				// The game writes again while the tick that read the first catch is still showing it.
				write = (sender, e) =>
				{
					// Unsubscribing first makes the handler run once. The sleeps block the UI
					// thread while the form is still handling the change.
					form.Controls["textBox1"].TextChanged -= write;
					Thread.Sleep(400);
					File.AppendAllText(Dir("catches.txt"), "Окунь;310;Червь;Озеро;Мостки;3;6:40;120\r\n");
					Thread.Sleep(500);
				};
				Start();
				form.Controls["textBox1"].TextChanged += write;
				// A three-field line. The count stops at 2, so this line is not counted.
				Append("мусор;1;2");
				Append("Щука;2350;Воблер;Озеро;Старый омут;17;06:05;240");
				Until(() => Text("textBox2").Contains("Всего поймано:2"));
				// 06:05 is shown as 6-5, without the leading zeros.
				Assert.Matches("^Щука:2350:Воблер:Озеро:Старый омут:17:6-5:240:\\d+-\\d+\r?\nОкунь:310:Червь:Озеро:Мостки:3:6-40:120:\\d+-\\d+\r?\n$", Text("textBox1"));
				Assert.Contains("Всего поймано:2" + Environment.NewLine + "Общий вес: 2660", Text("textBox2"));
				byte[] result = File.ReadAllBytes(Dir("result.gbn"));
				Assert.Equal(128 + 2 * 160, result.Length);
				Assert.DoesNotContain("Озеро", Encoding.Default.GetString(result));
			});
		}

		[Fact]
		public void ClockCheckWarnsWithoutTheTimeServerOrWhenTheClockIsOff()
		{
			Run(() =>
			{
				Start();
				Assert.Equal("", Text("textBox1"));
			});
			Run(() =>
			{
				Start();
				Assert.Matches("^Нет связи с сервером времени:\\d+-\\d+\r?\n$", Text("textBox1"));
			}, "TimeServer", "127.0.0.2");
			// A server two hours off the system clock.
			TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.3"), 13);
			listener.Start();
			listener.BeginAcceptTcpClient(result =>
			{
				using (TcpClient client = listener.EndAcceptTcpClient(result))
				{
					// Sends the UTC time plus two hours in the daytime format, then closes the
					// connection.
					byte[] answer = Encoding.ASCII.GetBytes(DateTime.UtcNow.AddHours(2).ToString("61387 yy-MM-dd HH:mm:ss 00 0 0 0.0 UTC(NIST) *\n"));
					client.GetStream().Write(answer, 0, answer.Length);
				}
			}, null);
			Run(() =>
			{
				Start();
				Assert.Matches("^Системное время не совпадает с временем сервера:\\d+-\\d+\r?\n$", Text("textBox1"));
			}, "TimeServer", "127.0.0.3");
			// Stopped only after the last Run, which is the only run that connects.
			listener.Stop();
		}

		[Fact]
		public void ExportFillsTheSheet()
		{
			Run(() =>
			{
				StringWriter output = new StringWriter();
				Start();
				Append("Щука;2350;Воблер;Озеро;Старый омут;17;06:05;240");
				Until(() => Text("textBox1").Contains("Щука"));
				Append("Окунь;310;Червь;Озеро;Мостки;3;6:40;120");
				Until(() => Text("textBox1").Contains("Окунь"));
				// Redirected after both catches are listed, so only the export's sheet dump is
				// captured.
				Console.SetOut(output);
				((Button) form.Controls["button3"]).PerformClick();
				Assert.Matches("^Имя игрока\tИван\t+\nНазвание турнира\tКубок осени\t+\nДата турнира\t13:12:2026\t+\n"
					+ "Продолжительность турнира\t3:0:0\t+\nВсего поймано\t2\t+\nОбщий вес\t2660\t+\nВремя в игре\t0:0\t+\n\t+\n\t+\n"
					+ "Название рыбы\tВес рыбы\tНаживка\tБаза\tЛокация\tНомер рыбы в игре\tВремя в игре\tГлубина поимки\tСистемное время\n"
					+ "Нет связи с сервером времени\t{8}\\d+:\\d+\n"
					+ "Щука\t2350\tВоблер\tОзеро\tСтарый омут\t17\t6:5\t240\t\\d+:\\d+\n"
					+ "Окунь\t310\tЧервь\tОзеро\tМостки\t3\t6:40\t120\t\\d+:\\d+\n$", output.ToString().Replace("\r", ""));
			}, "TimeServer", "127.0.0.2");
		}
	}
}
