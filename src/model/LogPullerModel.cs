/*
 * Plain record pairing an element object ID and module name with content text.
 */
namespace ERA.model {
	public class LogPullerModel {
		public int ElementObjID { get; set; }
		public string ModuleName { get; set; }
		public string BinContent { get; set; }
	}
}
