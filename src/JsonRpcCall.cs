/*
 * Carries one call's method name, string arguments, callback and error names, and id; parameters
 * aliases @params.
 */
using System.Collections.Generic;

namespace ValroVan
{
	public class JsonRpcCall
	{
		public string method { get; set; }
		public List<string> @params { get; set; }
		public List<string> parameters { get { return @params; } }
		public string callbackFn { get; set; }
		public string errorFn { get; set; }
		public int id { get; set; }
	}
}
