using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.VisualBasic.FileIO;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
	public abstract class DataPackage<T> where T : DataClass
	{
		private const string DATETIME_FORMAT = "yyyyMMddHHmmss";

		private const string SEPARATOR = ",";


		/// <summary>
		/// Writes every public property of the runtime type, in reflection order, as one
		/// comma-joined line ending in a newline. Any failure is logged and returns null rather
		/// than throwing.
		/// </summary>
		public string Serialize()
		{
			try
			{
				// Reading depends on the same property order, because the constructor maps fields
				// to properties by position.
				List<string> list = GetType().GetProperties().ToList().Select(delegate(PropertyInfo prop)
				{
					object value = prop.GetValue(this);
					if (value == null)
					{
						return "";
					}
					string text = value as string;
					if (text != null)
					{
						if (string.IsNullOrEmpty(text))
						{
							return "";
						}
						// Quotes are doubled before the wrap check, so a value holding a quote is
						// always wrapped. For example, a"b becomes "a""b".
						text = text.Replace("\"", "\"\"");
						if (text.Contains(",") || text.Contains("\n") || text.Contains("\r") || text.Contains("\""))
						{
							text = "\"" + text + "\"";
						}
						return text;
					}
					// Numbers and booleans use the invariant culture so a comma decimal separator
					// cannot split a field.
					int num = 0;
					if (value is int)
					{
						num = (int)value;
						return num.ToString(CultureInfo.InvariantCulture);
					}
					long num2 = 0L;
					if (value is long)
					{
						num2 = (long)value;
						return num2.ToString(CultureInfo.InvariantCulture);
					}
					float num3 = 0f;
					if (value is float)
					{
						num3 = (float)value;
						return num3.ToString(CultureInfo.InvariantCulture);
					}
					double num4 = 0.0;
					if (value is double)
					{
						num4 = (double)value;
						return num4.ToString(CultureInfo.InvariantCulture);
					}
					bool flag = default(bool);
					if (value is bool)
					{
						flag = (bool)value;
						return flag.ToString(CultureInfo.InvariantCulture);
					}
					DateTime dateTime = default(DateTime);
					if (value is DateTime)
					{
						dateTime = (DateTime)value;
						return dateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
					}
					// Any property type not handled above fails the whole line, which then returns
					// null.
					throw new ArgumentException("Unknown property type for " + prop.Name);
				}).ToList();
				return string.Join(",", list) + Environment.NewLine;
			}
			catch (Exception exception)
			{
				LOG.Warn("Unable to serialize DataPackage", exception);
				return null;
			}
		}

		public DataPackage()
		{
		}

		/// <summary>
		/// Parses CSV back into properties by position. If a line has more fields than properties,
		/// skip is set and parsing stops. Fewer fields leave the remaining properties unset.
		/// </summary>
		public DataPackage(string csv, out bool skip)
		{
			skip = false;
			using (TextFieldParser textFieldParser = new TextFieldParser(new StringReader(csv)))
			{
				textFieldParser.TextFieldType = FieldType.Delimited;
				textFieldParser.HasFieldsEnclosedInQuotes = true;
				textFieldParser.Delimiters = new string[1] { "," };
				while (!textFieldParser.EndOfData)
				{
					string[] array = textFieldParser.ReadFields();
					PropertyInfo[] properties = GetType().GetProperties();
					if (array.Length > properties.Length)
					{
						skip = true;
						break;
					}
					for (int i = 0; i < array.Length && properties.Length > i; i++)
					{
						PropertyInfo propertyInfo = properties[i];
						string text = array[i];
						Type propertyType = propertyInfo.PropertyType;
						// A field that fails to parse is logged and skipped, and the rest of the
						// record still loads.
						try
						{
							if (typeof(string).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, text);
							}
							else if (typeof(int).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, int.Parse(text, CultureInfo.InvariantCulture));
							}
							else if (typeof(long).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, long.Parse(text, CultureInfo.InvariantCulture));
							}
							else if (typeof(float).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, float.Parse(text, CultureInfo.InvariantCulture));
							}
							else if (typeof(double).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, double.Parse(text, CultureInfo.InvariantCulture));
							}
							else if (typeof(bool).IsAssignableFrom(propertyType))
							{
								propertyInfo.SetValue(this, bool.Parse(text));
							}
							else if (typeof(DateTime).IsAssignableFrom(propertyType))
							{
								DateTime result = default(DateTime);
								// Uses the same format as Serialize and reads the value as local
								// time. An unparsable date leaves the property unchanged.
								if (DateTime.TryParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
								{
									propertyInfo.SetValue(this, result);
								}
								else
								{
									LOG.Warn("Invalid datetime format " + text);
								}
							}
							else
							{
								throw new ArgumentException("Invalid property type for " + propertyInfo.Name);
							}
						}
						catch (Exception exception)
						{
							LOG.Warn("Unable to deserialize property " + propertyInfo.Name + " from value " + text, exception);
						}
					}
				}
			}
		}

		private static readonly ILog LOG = LogManager.GetLogger(typeof(DataPackage<>));
	}
}
