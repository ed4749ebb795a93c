/*
 * Records a photo's local path, its URL and a sending state that starts at Sending, not Unsent.
 */
namespace AlneZa
{
	public class Photo
	{
		public enum SendingState { Unsent, Sending, Sent, ListenToSend }

		public string Path { get; set; } = string.Empty;
		public string Url { get; set; } = string.Empty;

		public SendingState TheSendingState { get; set; } = SendingState.Sending;
	}
}
