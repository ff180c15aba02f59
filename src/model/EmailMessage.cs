/*
 * Plain data for one outgoing email: sender, recipient lists, subject, HTML body and diagram
 * GUIDs. The lists start null.
 */
using System.Collections.Generic;

namespace ERA.model
{
	public class EmailMessage
	{
		public string FromName { get; set; }
		public string FromEmail { get; set; }
		public List<string> ToList { get; set; }
		public List<string> CcList { get; set; }
		public List<string> BccList { get; set; }
		public string Subject { get; set; }
		public string HtmlMsg { get; set; }
		public List<string> GuidDiagrams { get; set; }	
	}
}
