// Stand-in for Excel's automation objects, for machines without Excel: the members that GalbeNo's
// export reaches by name, on one sheet "Лист1". Showing the application writes the sheet to standard
// output, a line per row up to the last filled one, cells separated by tabs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Excel
{
	[ProgId("Excel.Application")]
	public class Application
	{
		public Workbooks Workbooks { get; } = new Workbooks();

		public object Visible
		{
			set
			{
				if (!Convert.ToBoolean(value))
				{
					return;
				}
				foreach (Workbook book in Workbooks.Books)
				{
					Dictionary<string, object> cells = book.Worksheets[1].Values;
					int rows = cells.Keys.Select(cell => int.Parse(cell.Substring(1))).DefaultIfEmpty(0).Max();
					char last = cells.Keys.Select(cell => cell[0]).DefaultIfEmpty('A').Max();
					for (int row = 1; row <= rows; row++)
					{
						Console.WriteLine(string.Join("\t", Enumerable.Range('A', last - 'A' + 1).Select(column => cells.TryGetValue((char) column + row.ToString(), out object cell) ? cell : "")));
					}
				}
			}
		}
	}

	public class Workbooks
	{
		internal readonly List<Workbook> Books = new List<Workbook>();

		public Workbook Add()
		{
			Books.Add(new Workbook());
			return Books[Books.Count - 1];
		}
	}

	public class Workbook
	{
		public Sheets Worksheets { get; } = new Sheets();
	}

	public class Sheets
	{
		private readonly Worksheet sheet = new Worksheet();

		public Worksheet this[int index] => index == 1 ? sheet : throw new ArgumentOutOfRangeException(nameof(index));

		public Worksheet this[string name] => name == "Лист1" ? sheet : throw new ArgumentException(name);
	}

	public class Worksheet
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		[IndexerName("Range")]
		public Range this[string address] => new Range(Values, address);

		public Range Cells => new Range(Values, null);
	}

	// A cell such as "A1", a block such as "A1:A7", or all cells (no address).
	public class Range
	{
		private readonly Dictionary<string, object> values;
		private readonly string address;

		internal Range(Dictionary<string, object> values, string address)
		{
			this.values = values;
			this.address = address;
		}

		public object Value
		{
			set { values[address] = value; }
		}

		public Font Font { get; } = new Font();

		public Range EntireColumn => this;

		public bool AutoFit => true;
	}

	public class Font
	{
		public bool Bold { get; set; }
	}
}
