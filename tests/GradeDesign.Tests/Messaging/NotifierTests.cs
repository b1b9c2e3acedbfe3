/*
 * Tests for the static Notifier. Each test subscribes a handler to one of its events, raises a
 * message, and unsubscribes in a finally block so that no subscription is left on the static
 * events for later tests. Handlers keep only the message with this test's text or sender, because
 * other messages in the process can be raised on the same events. The second test also turns a
 * system subtype off and back on, since that enable state is shared too.
 */
using System.Collections.Generic;
using Messaging;
using Xunit;

namespace GradeDesign.Tests.Messaging
{
    public class NotifierTests
    {
        [Fact]
        public void MessageReachesTheSubscribersOfItsType()
        {
            var infos = new List<IMessage>();
            var errors = new List<IMessage>();
            Notifier.LogEntryAddedHandler onInfo = m => { if (m.MessageText == "info to subscribers") infos.Add(m); };
            // The error handler filters on the same text, so anything it collects means the info
            // message was also raised on the error event.
            Notifier.LogEntryAddedHandler onError = m => { if (m.MessageText == "info to subscribers") errors.Add(m); };
            Notifier.InfoNotification += onInfo;
            Notifier.ErrorNotification += onError;
            try
            {
                Notifier.Info("info to subscribers");
            }
            finally
            {
                Notifier.InfoNotification -= onInfo;
                Notifier.ErrorNotification -= onError;
            }

            Assert.Single(infos);
            Assert.Equal(MessageType.Info, infos[0].Type);
            Assert.EndsWith("info to subscribers", infos[0].FormattedMessage);
            Assert.Empty(errors);
        }

        [Fact]
        public void DisabledSystemSubtypeIsNotDelivered()
        {
            var received = new List<MessageSubtype>();
            var sender = new object();
            Notifier.LogEntryAddedHandler onSystem = m => { if (m.Sender == sender) received.Add(m.Subtype); };
            Notifier.SystemNotification += onSystem;
            try
            {
                // Turning a subtype off changes static state; the finally block turns it back on
                // even if a call throws, so later tests still get DataChanged messages.
                Notifier.EnableSystemNotifications(MessageSubtype.DataChanged, false);
                Notifier.System(MessageSubtype.DataChanged, sender);
                Notifier.System(MessageSubtype.LayerModified, sender);
            }
            finally
            {
                Notifier.EnableSystemNotifications(MessageSubtype.DataChanged, true);
                Notifier.SystemNotification -= onSystem;
            }

            // Assert.Single returns the one subtype received, so this checks both that only one
            // message arrived and that it was the enabled subtype.
            Assert.Equal(MessageSubtype.LayerModified, Assert.Single(received));
        }
    }
}
