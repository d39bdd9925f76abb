// Stand-in for RoR2.Chat (the game can't be had here): every chat line is recorded as a "chat" entry.
namespace RoR2
{
    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
    }

    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string text = Language.GetString(baseToken);
                return paramTokens != null && paramTokens.Length > 0 ? string.Format(text, paramTokens) : text;
            }
        }

        public static void AddMessage(string message) => StandIn.Report.Add("chat", message);

        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());

        // One local player hosts: what the server broadcasts is what the local chat shows.
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
    }
}
