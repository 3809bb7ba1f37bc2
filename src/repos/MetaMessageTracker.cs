/*
 * Collects small outgoing payloads per player into one buffer and sends them as a single
 * compressed packet. TryWrite finds or creates the player's buffer in a sorted list, flushes that
 * buffer first when the new payload would push it past 65535 bytes, then appends a length-prefixed
 * copy. Flush() sends the batch of every connected or connecting player and drops the buffers of
 * the rest, while Flush(player) sends just one batch. Sending goes through the delegate passed to
 * the constructor, which receives the array, its used length and the player.
 */
using Welremex;
using Shared;
using Shared.Networking;
using System;
using System.Collections.Generic;

namespace Networking
{
    public class MetaMessageTracker
    {
        /// <summary>
        /// One player's pending batch; data holds entries laid out as a variable-length length
        /// followed by that many payload bytes.
        /// </summary>
        private struct MetaMessage
        {
            public ByteBuilder data;

            public void Flush(Players.Player player, Action<byte[], int, Players.Player> sendMessageAction)
            {
                // An empty buffer sends nothing. Otherwise a zero length is appended after the
                // last entry as an end marker, the buffer is written compressed behind the
                // MetaMessage message type, and it is then reset so the same pooled builder keeps
                // collecting for this player.
                if (data.Length > 0)
                {
                    data.WriteVariable(0u);
                    using (var message = ByteBuilder.Get())
                    {
                        message.Write(ClientMessageType.MetaMessage);
                        message.WriteCompressed(data);
                        sendMessageAction(message.Array, message.Length, player);
                    }
                    data.Reset();
                }
            }

            public void WriteMessage(byte[] bytes, int byteLength)
            {
                data.WriteVariable((uint)byteLength);
                data.Write(bytes, 0, byteLength);
            }

            public bool CanFit(int bytes)
            {
                // Only the payload size is compared against the limit; the length prefix and the
                // end marker are not counted.
                return data.Length + bytes <= META_MESSAGE_MAX_SIZE;
            }

            public void Discard()
            {
                // Gives the builder back to the pool; the entry has to be removed from the list
                // afterwards, as Flush() does.
                ByteBuilder.Return(data);
            }
        }

        private const int META_MESSAGE_MAX_SIZE = 65535;

        private Welremex.Collections.SortedList<Players.Player, MetaMessage> metaMessages;
        private Action<byte[], int, Players.Player> sendMessageAction;

        public MetaMessageTracker(Action<byte[], int, Players.Player> sendMessageAction)
        {
            this.sendMessageAction = sendMessageAction;
            this.metaMessages = new Welremex.Collections.SortedList<Players.Player, MetaMessage>(5);
        }

        public void Flush()
        {
            if (this.metaMessages.Count > 0)
            {
                // The index advances only when an entry stays; after RemoveAt the next entry
                // shifts into the same slot and is checked on the next pass.
                for (int index = 0; index < this.metaMessages.Count;)
                {
                    var kvp = this.metaMessages.GetAtIndex(index);
                    var player = kvp.Item1;
                    var message = kvp.Item2;
                    if (player.ConnectionState == Players.EConnectionState.Connected ||
                        player.ConnectionState == Players.EConnectionState.Connecting)
                    {
                        message.Flush(player, this.sendMessageAction);
                        ++index;
                    }
                    else
                    {
                        message.Discard();
                        this.metaMessages.RemoveAt(index, 1);
                    }
                }
            }
        }

        public void Flush(Players.Player goal)
        {
            if (this.metaMessages.Count > 0)
            {
                // Uses HasConnection rather than the connection states checked by Flush().
                // Disconnected entries met before the target are discarded; the loop returns at
                // the target, so entries after it are left alone, and if the player has no entry
                // nothing is sent.
                for (int i = 0; i < this.metaMessages.Count;)
                {
                    var player = this.metaMessages.GetKeyAtIndex(i);
                    if (player.HasConnection)
                    {
                        if (goal == player)
                        {
                            var message = this.metaMessages.GetValueAtIndex(i);
                            message.Flush(player, this.sendMessageAction);
                            return;
                        }
                        else
                        {
                            ++i;
                        }
                    }
                    else
                    {
                        var message = this.metaMessages.GetValueAtIndex(i);
                        message.Discard();
                        this.metaMessages.RemoveAt(i, 1);
                    }
                }
            }
        }

        public bool TryWrite(byte[] data, int dataLength, Players.Player goal)
        {
            // Payloads above the limit return false and are never buffered, so the caller must
            // send them another way; CanCombine gives the same answer in advance.
            if (dataLength > META_MESSAGE_MAX_SIZE)
            {
                return false;
            }
            // On a miss, index comes back in a form that Add takes as is and that ~ turns into the
            // real slot, so -3 inserts and the value is then read at 2.
            if (!this.metaMessages.Contains(goal, out int index))
            {
                MetaMessage new_messages = new MetaMessage()
                {
                    data = ByteBuilder.Get()
                };
                this.metaMessages.Add(goal, new_messages, index);
                index = ~index;
            }
            var messages = this.metaMessages.GetValueAtIndex(index);
            if (!messages.CanFit(dataLength))
            {
                // Sends what is already buffered so the new payload starts a fresh batch instead
                // of being rejected.
                messages.Flush(goal, this.sendMessageAction);
            }
            messages.WriteMessage(data, dataLength);
            return true;
        }

        public bool CanCombine(int byteSize)
        {
            return byteSize <= META_MESSAGE_MAX_SIZE;
        }
    }
}
