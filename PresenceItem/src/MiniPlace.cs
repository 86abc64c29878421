/*
 * Pairs a place key with its name; ToString returns the name, so list boxes display it.
 */
namespace PresenceItem {
	public class MiniPlace {
		private string key;
		private string name;
		public MiniPlace (string placeKey, string name) {
			this.key = placeKey;
			this.name = name;
		}
		public override string ToString ()
		{
			return name;
		}
		public string Key {
			get {
				return key;
			}
		}
	}
}
