/*
 * Turns the public properties of a derived package into one CSV record and back again, and matches
 * fields to properties only by their position in GetType().GetProperties(). Serialize writes
 * string, int, long, float, double, bool and DateTime values with invariant formatting and CSV
 * quoting. The csv constructor reads them back with TextFieldParser and the same formats, so both
 * sides must see the same property list in the same order.
 */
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
		/// <summary>
		/// Serialize and the parser both use this format, so a date round-trips as 14 digits with
		/// no separators and no time zone.
		/// </summary>
		private const string DATETIME_FORMAT = "yyyyMMddHHmmss";

		private const string SEPARATOR = ",";


		public string Serialize()
		{
			try
			{
				// Null values and empty strings both become an empty field, so a string property
				// read back gets "" rather than null.
				List<string> fields = GetType().GetProperties().ToList().Select(delegate(PropertyInfo prop)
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
						// Inner quotes are doubled before wrapping. For example a,"b becomes a,""b
						// and then "a,""b", because it holds both a comma and a quote.
						text = text.Replace("\"", "\"\"");
						if (text.Contains(SEPARATOR) || text.Contains("\n") || text.Contains("\r") || text.Contains("\""))
						{
							text = "\"" + text + "\"";
						}
						return text;
					}
					if (value is int intValue)
					{
						return intValue.ToString(CultureInfo.InvariantCulture);
					}
					if (value is long longValue)
					{
						return longValue.ToString(CultureInfo.InvariantCulture);
					}
					if (value is float floatValue)
					{
						return floatValue.ToString(CultureInfo.InvariantCulture);
					}
					if (value is double doubleValue)
					{
						return doubleValue.ToString(CultureInfo.InvariantCulture);
					}
					if (value is bool boolValue)
					{
						return boolValue.ToString(CultureInfo.InvariantCulture);
					}
					if (value is DateTime dateTimeValue)
					{
						return dateTimeValue.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
					}
					// Any other property type, such as an enum or decimal, aborts the whole
					// record: the catch below logs it and Serialize returns null.
					throw new ArgumentException("Unknown property type for " + prop.Name);
				}).ToList();
				// Each call yields exactly one record, ending in Environment.NewLine.
				return string.Join(SEPARATOR, fields) + Environment.NewLine;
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
		/// Sets skip to true when a record has more fields than the type has properties. The caller
		/// gets the partly filled object either way.
		/// </summary>
		public DataPackage(string csv, out bool skip)
		{
			skip = false;
			using (TextFieldParser textFieldParser = new TextFieldParser(new StringReader(csv)))
			{
				textFieldParser.TextFieldType = FieldType.Delimited;
				textFieldParser.HasFieldsEnclosedInQuotes = true;
				textFieldParser.Delimiters = new[] { SEPARATOR };
				// Every record is applied to this same instance, so when there are several lines
				// the later ones overwrite earlier values.
				while (!textFieldParser.EndOfData)
				{
					string[] fields = textFieldParser.ReadFields();
					PropertyInfo[] properties = GetType().GetProperties();
					// Extra fields stop parsing at once. Fewer fields leave the remaining
					// properties at their defaults.
					if (fields.Length > properties.Length)
					{
						skip = true;
						break;
					}
					for (int i = 0; i < fields.Length && properties.Length > i; i++)
					{
						PropertyInfo propertyInfo = properties[i];
						string text = fields[i];
						Type propertyType = propertyInfo.PropertyType;
						try
						{
							// Each branch mirrors a Serialize case. A field that fails to parse,
							// such as an empty int field, is logged and leaves the property
							// unchanged.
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
								// bool.Parse accepts, in any case, the True/False text that
								// Serialize writes.
								propertyInfo.SetValue(this, bool.Parse(text));
							}
							else if (typeof(DateTime).IsAssignableFrom(propertyType))
							{
								DateTime result;
								// AssumeLocal treats the offset-free text as local time. A value
								// in the wrong format is only logged, and the property keeps its
								// previous value.
								if (DateTime.TryParseExact(text, DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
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
