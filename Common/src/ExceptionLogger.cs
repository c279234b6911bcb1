/*
 * Formats an exception as an indented text block for logging: type, message (with the HRESULT for
 * SEH exceptions), source, help link, a stack trace rebuilt from the exception's frames, the inner
 * exception and the Data entries. Inner exceptions are formatted recursively, each level indented
 * four spaces more than its parent, so a whole chain of exceptions nests in one string. The public
 * entry point starts with no indent.
 */
using System;
using System.Text;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Common
{
	public class ExceptionLogger
	{
		private static string getDictionaryContent(IDictionary dict)
		{
			string szResult = "";
			// Entries are joined with no separator: for keys a then b with values 1 and null the
			// result is "Key: a  Value: 1Key: b  Value: null". An empty dictionary gives an empty
			// string.
			foreach (object key in dict.Keys)
			{
				if (dict[key] == null)
					szResult += "Key: " + key.ToString() + "  Value: null";
				else
					szResult += "Key: " + key.ToString() + "  Value: " + dict[key].ToString();
			}
			return szResult;
		}

		public static string getExceptionStringForLogging(Exception ex)
		{
			return getExceptionStringForLoggingInt(ex, "");
		}

		private static string getStackTrace(Exception ex)
		{
			StringBuilder st = new StringBuilder();

			// Builds the trace from the exception's own frames. A frame with no method is
			// skipped, and a method with no declaring type is written by name alone.
			StackTrace trace = new StackTrace(ex);

			if (trace.GetFrames() != null)
			{
				foreach (StackFrame frame in trace.GetFrames())
				{
					MethodBase method = frame.GetMethod();
					if (method == null)
						continue;

					st.Append("    at ");
					if (method.DeclaringType != null)
						st.Append(method.DeclaringType.FullName).Append(".");
					st.Append(method.Name).Append("(");

					// True once a parameter has been written, so commas go only between parameters.
					bool notFirst = false;
					foreach (ParameterInfo parm in method.GetParameters())
					{
						if (notFirst)
							st.Append(", ");
						notFirst = true;

						st.Append(parm.ParameterType.FullName);
					}
					st.Append(")\n");
				}
			}
			return st.ToString();
		}

		private static string getExceptionStringForLoggingInt(Exception ex, string indent)
		{
			// 128 * 1024 preallocates 131072 characters for the builder.
			const int STRINGBUILDER_CAPACITY = 128 * 1024;

			string szExType = "";
			if (ex.GetType() != null)
				szExType = ex.GetType().FullName;

			string szHRESULTCode = "";
			if (ex is SEHException)
				szHRESULTCode = " HRESULT = " + ((SEHException)ex).ErrorCode;

			// With no inner exception the section reads "null", indented two spaces under the
			// current level; the same default is used for Data below.
			string szInnerException = indent + "  null";
			if (ex.InnerException != null)
				szInnerException = getExceptionStringForLoggingInt(ex.InnerException, indent + "    ");

			string szData = indent + "  null";
			if (ex.Data != null)
				szData = getDictionaryContent(ex.Data);

			StringBuilder sb = new StringBuilder(STRINGBUILDER_CAPACITY);

			sb.Append(indent)
				.Append("Exception\n")
				.Append(indent).Append("  ").Append("Type: ").Append(szExType).Append("\n")
				.Append(indent).Append("  ").Append("Message: ").Append(ex.Message).Append(szHRESULTCode).Append("\n")
				.Append(indent).Append("  ").Append("Source: ").Append(ex.Source).Append("\n")
				.Append(indent).Append("  ").Append("HelpLink: ").Append(ex.HelpLink).Append("\n")
				.Append(indent).Append("  ").Append("StackTrace:\n").Append(getStackTrace(ex)).Append("\n\n")
				.Append(indent).Append("  ").Append("innerException:\n").Append(szInnerException).Append("\n\n")
				.Append(indent).Append("  ").Append("Data:\n").Append(szData).Append("\n");

			return sb.ToString();
		}



	}
}
