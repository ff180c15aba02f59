/*
 * Plain tag, value and notes triple for one tagged value.
 */
namespace ERA.model
{
	public class TagValue
	{
		public string Tag { get; set; }
		public string Value { get; set; }
		public string Notes { get; set; }
	}
}
