/*
 * Code-behind for the SMS page. Selecting a conversation hands it to AppState. Send posts sendSms
 * to the active device without awaiting it, then adds a pending copy and clears the box.
 */
using System.Windows;
using System.Windows.Controls;
using SolbeZa.Core;
using SolbeZa.Core.WebSocket;
using SolbeZa.Models;

namespace SolbeZa.Views;

public partial class MessagesView : UserControl
{
    public MessagesView() => InitializeComponent();

    private void OnConversationSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ConversationList.SelectedItem is SmsConversation conversation)
            AppState.Instance.SelectSmsConversation(conversation);
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        var state = AppState.Instance;
        var conversation = state.SelectedSmsConversation;
        var address = conversation?.Participants.FirstOrDefault();
        var body = MessageText.Text.Trim();
        // Nothing is sent without a selected conversation that has a participant and non-blank
        // text. The first participant is the recipient.
        if (conversation == null || address == null || body.Length == 0) return;

        _ = WebSocketServerManager.Instance.SendMessage("sendSms", new { address, body, threadId = conversation.Id },
            deviceKey: state.ActiveDeviceKey);
        state.AddOptimisticOutgoingSms(conversation, address, body);
        MessageText.Clear();
    }
}
