/*
 * Plain holder of a named window's size and position.
 */
namespace NeatView.Misc {
	public class ChildWindowLocationInfo {
		public string Name { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Top { get; set; }
		public double Left { get; set; }
	}
}
