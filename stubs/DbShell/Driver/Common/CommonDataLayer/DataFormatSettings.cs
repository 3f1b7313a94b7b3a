// Stand-in for DbShell's DataFormatSettings: how values are written as text (dates, booleans, NULL); kept in the project's XML.
using DbShell.Driver.Common.Utility;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public class DataFormatSettings
	{
		[XmlAttrib("datetime_format")]
		public string DateTimeFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

		[XmlAttrib("boolean_true")]
		public string BooleanTrue { get; set; } = "true";

		[XmlAttrib("boolean_false")]
		public string BooleanFalse { get; set; } = "false";

		[XmlAttrib("null_value")]
		public string NullValue { get; set; } = "";
	}
}
