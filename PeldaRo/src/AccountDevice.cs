/*
 * Plain data holder with three settable string properties and no logic.
 */
namespace PeldaRo
{
	internal sealed class AccountDevice
	{
		public string deviceId { get; set; }

		public string label { get; set; }

		public string platform { get; set; }
	}
}
