/*
 * Keeps an in-game chat log whose messages reach each player only after the time a messenger would
 * take to cover the map distance from the sender. Outgoing text is stored in Outgoing for the
 * network side and also queued locally, so the sender's own notes go through the same path.
 * Incoming ChatEvents wait in a queue, and ProcessIncoming moves each one into a 100-slot ring of
 * ChatMessage once its travel time has passed. Each Update then copies the newest live slots into
 * a fixed set of six on-screen rows, fading them by age. Reposition must run after the text and
 * sprite objects exist, because it only moves objects that are already built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    public struct ChatEvent
    {
        public ChatType ChatType;
        public WorldLocation Location;
        public GlobalID Sender;
        public string Message;
        public DateTime Date;

        /// <summary>
        /// Reads fields in the order Export writes them: a byte for the type, the location, a
        /// 32-bit sender id, a length-prefixed string and the date as 64-bit ticks.
        /// </summary>
        public ChatEvent(BinaryReader br)
        {
            ChatType      = (ChatType)br.ReadByte();
            Location      = new WorldLocation(br);
            Sender        = new GlobalID(br.ReadInt32());
            Message       = br.ReadString();
            Date          = new DateTime(br.ReadInt64());
        }

        /// <summary>
        /// Fills an existing event from the same byte layout as the constructor, but reuses the
        /// current Location instance through its Import instead of building a new one.
        /// </summary>
        public void Import(BinaryReader br)
        {
            ChatType = (ChatType)br.ReadByte();
            Location.Import(br);
            Sender = new GlobalID(br.ReadInt32());
            Message = br.ReadString();
            Date = new DateTime(br.ReadInt64());
        }

        /// <summary>
        /// The write order here must stay matched to the constructor and Import, or every later
        /// field in the stream is read from the wrong offset.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            bw.Write((byte)ChatType);
            Location.Export(bw);
            bw.Write(Sender.ID);
            bw.Write(Message);
            bw.Write(Date.Ticks);
        }
    }

    /// <summary>
    /// One preallocated slot in the chat ring, holding display-ready text split across two lines.
    /// Slots are overwritten in place and never replaced.
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// A message longer than this spills into Message2, so the log shows at most two rows of 26
        /// characters for each message.
        /// </summary>
        public const int MaxCharLine = 26;
        public bool Alive = false;
        private ChatType ChatType = ChatType.AllNear;
        public StringBuilder Message1 = new StringBuilder(MaxCharLine);
        public StringBuilder Message2 = new StringBuilder(MaxCharLine);
        public StringBuilder GamerID = new StringBuilder(32);
        public StringBuilder CaptainName = new StringBuilder(32);
        public Vector4 FactionColor = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
        public DateTime Time = new DateTime();
        public DateTime TimeReceived = new DateTime(); // when it arrived

        public ChatMessage()
        {
        }

        /// <summary>
        /// Marks the slot live and clears each builder before appending, so nothing from the slot's
        /// previous message survives. A null msg throws at msg.Length.
        /// </summary>
        public void SetMessage(DateTime time, DateTime received, string captain, string sender, Faction faction, string msg, ChatType chatType)
        {
            Alive = true;
            if (msg.Length <= MaxCharLine)
            {
                Message1.Length = 0; Message1.Append(msg);
                Message2.Length = 0;
            }
            else
            {
                // For a 40-character message, Message1 gets characters 0 to 25 and Message2 the
                // remaining 14. Anything past 52 characters also goes into Message2, so the second
                // line can be longer than 26.
                Message1.Length = 0; Message1.Append(msg.Substring(0, MaxCharLine));
                Message2.Length = 0; Message2.Append(msg.Substring(MaxCharLine, msg.Length - MaxCharLine));
            }
            GamerID.Length = 0;      GamerID.Append(sender);
            CaptainName.Length = 0;  CaptainName.Append(captain);

            // Any faction other than Alpha gets the Beta colour.
            FactionColor = (faction == Faction.Alpha ) ? Palette.AlphaV : Palette.BetaV;
            if (chatType != ChatType.AllNear)
            {
                // Every type except AllNear is blended a third of the way toward white, so those
                // messages look paler than plain nearby chat.
                FactionColor = Vector4.Lerp(FactionColor, new Vector4(1.0f, 1.0f, 1.0f, 1.0f), 0.333f);
            }

            Time = time;
            TimeReceived = received;

            ChatType = chatType;
        }
    }

    public class ChatSystem : Scenario
    {
        // constants ---
        public const float ChatTravelMetersPerSecond = 2000.0f;
        /// <summary>
        /// Seconds of travel per metre: 1/2000 = 0.0005, so 3000 m takes 1.5 s to arrive.
        /// </summary>
        public const float ChatTravelSpeedInv = 1.0f/ChatTravelMetersPerSecond;
        /// <summary>
        /// Size of both the message ring and the initial capacity of the incoming queue.
        /// </summary>
        const int MaxMessages = 100;
        private enum ChatState { SelectType, WriteMode }
        public const int TextLines = 6;

        // data ---
        List<ChatMessage> m_messages = null;

        List<ScreenText> m_gamerTagText = null;
        List<ScreenText> m_captainNameText = null;
        List<ScreenText> m_messageText1 = null;
        List<ScreenText> m_messageText2 = null;
        ScreenText m_entryBoxType = null;
        ScreenText m_entryBoxMessage = null;
        ScreenSprite m_vignetteEntry = null;
        ScreenSprite m_vignetteNames = null;
        ScreenSprite m_vignetteLog = null;
        List<ScreenSprite> m_allSprite = null;
        /// <summary>
        /// Index of the ring slot the next AddMessage will write. The slot just before it holds the
        /// newest message.
        /// </summary>
        int m_lastMsgIdx = 0;
        bool m_topAlignment = false;
        /// <summary>
        /// Exposes every ScreenText the system owns, in the same order Draw pushes them.
        /// </summary>
        public List<ScreenText> Text { get { return m_allText; } }
        Vector2 m_textScale = Vector2.One*0.125f;
        Vector2 m_position = Vector2.Zero;
        /// <summary>
        /// Caps how far a message can fade (see Update). It is held at 0 while the overlay is open,
        /// so the log stays fully visible.
        /// </summary>
        float m_minTimeFade = 10.0f;
        List<ScreenText> m_allText = null;

        /// <summary>
        /// Set by SendMessage to flag that Outgoing holds a new event. Nothing in this class clears
        /// it.
        /// </summary>
        public bool OutgoingReady = false;
        public ChatEvent Outgoing;
        /// <summary>
        /// Events waiting for their travel delay to pass. ProcessIncoming pops them from the front
        /// and re-queues any that are not yet due at the back.
        /// </summary>
        Deque<ChatEvent> m_incoming = null;
        ChatType m_chatTypeSelected = ChatType.AllNear;
        /// <summary>
        /// Number of log entries to skip from the newest end when scrolling through history.
        /// </summary>
        int m_chatLogOffset = 0;
        /// <summary>
        /// Number of rows filled on the previous Update. Scrolling uses it as its upper bound.
        /// </summary>
        int m_currentLogCount = 0;
        bool m_active = false;

        // sound
        public Handle<string> BirdFlap;

        // device
        IAsyncResult m_keyboardSync = null;
        
        // private accessors ---
        private GameManager Game { get; set; }

        // ctor ---
        public ChatSystem(GameManager game, Vector2 position, Vector2 scale, bool top)
        {
            // Fills all 100 ring slots up front, so AddMessage only ever overwrites slots and
            // never allocates.
            Game = game;            
            m_topAlignment = top;
            m_textScale = scale;
            m_position = position;
            m_messages = new List<ChatMessage>(MaxMessages);
            // Every slot starts with Alive false, so the log loops in Update skip it until a
            // message is stored there.
            for (int i = 0; i<MaxMessages; i++)
            {
                ChatMessage chat = new ChatMessage();
                m_messages.Add(chat);
            }
            FontGroup font = Palette.Font;
            m_allText = new List<ScreenText>(TextLines * 4);
            m_gamerTagText = new List<ScreenText>(TextLines);
            m_captainNameText = new List<ScreenText>(TextLines);
            for(int i=0; i<TextLines; i++)
            {
                ScreenText captainName = new ScreenText(font){Position = position};
                m_captainNameText.Add(captainName);
                m_allText.Add(captainName);
                ScreenText gamerTag = new ScreenText(font){Position = position};
                m_gamerTagText.Add(gamerTag);
                m_allText.Add(gamerTag);
            }
            m_messageText1 = new List<ScreenText>(TextLines);
            for (int i = 0; i<TextLines; i++)
            {
                ScreenText message = new ScreenText(font){Position = position};
                m_messageText1.Add(message);
                m_allText.Add(message);
            }
            m_messageText2 = new List<ScreenText>(TextLines);
            for (int i = 0; i < TextLines; i++)
            {
                ScreenText message = new ScreenText(font) { Position = position };
                m_messageText2.Add(message);
                m_allText.Add(message);
            }
            ScreenText entryBoxType = new ScreenText(font) { Position = position };
            m_entryBoxType = entryBoxType;
            m_allText.Add(entryBoxType);
            ScreenText entryBoxMessage = new ScreenText(font) {Position = position};
            m_entryBoxMessage = entryBoxMessage;
            m_allText.Add(entryBoxMessage);

            m_allSprite = new List<ScreenSprite>(10);
            ScreenSprite vignetteEntry = new ScreenSprite(new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_gradient_vignette_bl"));
            m_vignetteEntry = vignetteEntry;
            m_allSprite.Add(vignetteEntry);
            vignetteEntry = new ScreenSprite(new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_gradient_vignette_tr"));
            m_vignetteNames = vignetteEntry;
            m_allSprite.Add(vignetteEntry);
            vignetteEntry = new ScreenSprite(new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_gradient_vignette_tl"));
            m_vignetteLog = vignetteEntry;
            m_allSprite.Add(vignetteEntry);
            // Runs after all text and sprite objects exist, because Reposition only sets their
            // position, alignment and scale.
            Reposition(position, scale, top, false);
            m_minTimeFade = 10.0f;
            m_lastMsgIdx = 0;

            Outgoing = new ChatEvent();
            m_incoming = new Deque<ChatEvent>(MaxMessages);

            m_chatTypeSelected = ChatType.AllNear;
            m_chatLogOffset = 0;
            m_currentLogCount = 0;

            m_active = false;

            // Registers the sound asset name once and keeps the returned handle for every later
            // delivery.
            BirdFlap = Game.AssetDB.Strings.Add("snd_bird_flapping");
        }

        /// <summary>
        /// Lays out six log rows inside a box of height scale.Y, with one entry box above them.
        /// When top is false, each Y is mirrored as 1 − y − height, so the same layout hangs from
        /// the bottom of the screen instead of the top.
        /// </summary>
        public void Reposition(Vector2 position, Vector2 scale, bool top, bool leftAlign)
        {
            m_topAlignment = top;
            m_textScale = scale;
            m_position = position;
            // leftJust and rightJust are always opposite to each other, and leftAlign swaps which
            // one is Left.
            ScreenText.Justification leftJust = leftAlign ? ScreenText.Justification.Left : ScreenText.Justification.Right;
            ScreenText.Justification rightJust = !leftAlign ? ScreenText.Justification.Left : ScreenText.Justification.Right;

            // create some spacing
            float linePitch = scale.Y / (float)TextLines;
            // Each row is linePitch tall. With scale.Y = 0.3 that is 0.05, and small text is drawn
            // 0.6 of that tall.
            Vector2 lineOffsetHigh = new Vector2(0, linePitch);
            Vector2 lineOffsetLow = new Vector2(0.5f, linePitch*0.6f);
            float horzBorder = 0.10f;
            Vector2 messageScale = new Vector2(scale.X, linePitch);
            Vector2 chatboxPos = position + new Vector2(horzBorder, 0.0f);
            // A small fixed nudge that keeps the name and log vignettes from touching each other
            // and the entry strip.
            Vector2 vignetteOffset = new Vector2((1.0f / 800.0f) * 1.125f, (1.0f / 400.0f) * 1.0f);

            // vignettes
            m_vignetteEntry.Position = position;
            // The entry strip spans the name column plus twice the log width, and is one row tall.
            m_vignetteEntry.Scale = new Vector2((scale.X - horzBorder) * 2.0f + horzBorder, linePitch - vignetteOffset.Y);

            Vector2 vignetteCenter = chatboxPos + new Vector2(0.0f, linePitch);
            m_vignetteNames.Position = vignetteCenter + new Vector2(-vignetteOffset.X, vignetteOffset.Y);
            m_vignetteNames.Origin = new Vector2(1, 0);
            m_vignetteNames.Scale = new Vector2(horzBorder - 0.0025f, linePitch * TextLines);

            m_vignetteLog.Position = vignetteCenter + vignetteOffset;
            m_vignetteLog.Scale = new Vector2(scale.X - horzBorder, linePitch * TextLines);

            // texts
            Vector2 start = new Vector2(vignetteCenter.X, vignetteCenter.Y);
            Vector2 indent = new Vector2(vignetteCenter.X + 0.01f, vignetteCenter.Y);
            ScreenText type = m_entryBoxType;
            // The subtraction uses the height of this text, so after mirroring it is the text's
            // top edge that lands in the right place.
            Vector2 typePos = chatboxPos + lineOffsetHigh * 0.25f; typePos.Y = m_topAlignment ? typePos.Y : (1.0f - typePos.Y - lineOffsetLow.Y);
            type.Position = typePos;
            type.Alignment = leftJust;
            type.Scale = lineOffsetLow;
            ScreenText entry = m_entryBoxMessage;
            Vector2 entryPos = chatboxPos; entryPos.Y = m_topAlignment ? entryPos.Y : (1.0f - entryPos.Y - messageScale.Y);
            entry.Position = entryPos;
            entry.Alignment = rightJust;
            entry.Scale = messageScale;
            float topOffsetToSource = top ? 0.05f : 0.45f;
            float topOffsetToMessage = !top ? 0.05f : 0.45f;
            for (int i=0; i<TextLines; i++)
            {
                ScreenText captainName = m_captainNameText[i];
                Vector2 captainPos = start + lineOffsetHigh * (i + topOffsetToSource); captainPos.Y = m_topAlignment ? captainPos.Y : (1.0f - captainPos.Y - lineOffsetLow.Y);
                captainName.Position = captainPos;
                captainName.Alignment = leftJust;
                captainName.Scale = lineOffsetLow;

                ScreenText gamerTag = m_gamerTagText[i];
                Vector2 gamerPos = start + lineOffsetHigh * (i + topOffsetToMessage); gamerPos.Y = m_topAlignment ? gamerPos.Y : (1.0f - gamerPos.Y - lineOffsetLow.Y);
                gamerTag.Position = gamerPos;
                gamerTag.Alignment = leftJust;
                gamerTag.Scale = lineOffsetLow;
            }
            // Message text is shrunk to 0.6 of a row for the log only. The entry box keeps the
            // full row height it was given above.
            messageScale.Y = messageScale.Y * 0.6f;
            for (int i=0; i<TextLines; i++)
            {
                ScreenText message1 = m_messageText1[i];
                Vector2 messagePos1 = indent + lineOffsetHigh * (i + topOffsetToSource); messagePos1.Y = m_topAlignment ? messagePos1.Y : (1.0f - messagePos1.Y - messageScale.Y);
                message1.Position = messagePos1;
                message1.Alignment = rightJust;
                message1.Scale = messageScale;
                ScreenText message2 = m_messageText2[i];
                Vector2 messagePos2 = indent + lineOffsetHigh * (i + topOffsetToMessage); messagePos2.Y = m_topAlignment ? messagePos2.Y : (1.0f - messagePos2.Y - messageScale.Y);
                message2.Position = messagePos2;
                message2.Alignment = rightJust;
                message2.Scale = messageScale;
            }
        }

        /// <summary>
        /// Stores the event in Outgoing for the network side and also queues a copy for the sender.
        /// The sender's own note therefore appears only after the same delay check in
        /// ProcessIncoming.
        /// </summary>
        public void SendMessage(ChatType chatType, string msg, WorldLocation location, GlobalID id, RunTime runTime)
        {
            // for self
            OutgoingReady = true;
            Outgoing.ChatType = chatType;
            Outgoing.Sender = id;
            Outgoing.Message = msg;
            Outgoing.Date = runTime.HostTime;
            Outgoing.Location = location;
            // PushBack takes the struct by value, so later edits to Outgoing do not change the
            // queued copy.
            PushEvent(ref Outgoing); // push to self
        }

        /// <summary>
        /// Reads a ChatEvent from the stream using the layout that ChatEvent.Export writes.
        /// </summary>
        public void PushEvent(BinaryReader br)
        {
            ChatEvent chatEvent = new ChatEvent(br);
            PushEvent(ref chatEvent);
        }

        // to push to self > 1 way;
        public void PushEvent(ref ChatEvent chatEvent)
        {
            // Events are only queued here. Delivery happens in the next ProcessIncoming.
            m_incoming.PushBack(chatEvent);
        }

        /// <summary>
        /// Writes into the ring slot at m_lastMsgIdx, then advances the index, wrapping from 99
        /// back to 0 and overwriting the oldest message.
        /// </summary>
        public void AddMessage(DateTime time, DateTime received, string captain, string sender, Faction faction, string msg, ChatType chatType)
        {
            m_messages[m_lastMsgIdx].SetMessage(time, received, captain, sender, faction, msg, chatType);
            if (m_lastMsgIdx + 1 < MaxMessages)
            {
                m_lastMsgIdx++;
            }
            else
            {
                m_lastMsgIdx = 0;
            }
        }

        // scenario overloads

        public override void SwitchModeStart(RunTime runTime)
        {
            // Opens the overlay. Update reads this flag to show the entry box and keep the log
            // fully opaque.
            m_active = true;
        }

        /// <summary>
        /// Clears any typed text and scrolls back to the newest messages, so the overlay reopens in
        /// a fresh state.
        /// </summary>
        public override void SwitchModeEnd(RunTime runTime)
        {
            m_active = false;
            m_entryBoxMessage.Text.Length = 0;
            m_chatLogOffset = 0;
        }

        /// <summary>
        /// Handles overlay input first, then delivers due events, then rebuilds the six visible log
        /// rows from the ring, newest first.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            World world = Game.World;
            if (m_active)
            {
                // While the on-screen keyboard is open, m_keyboardSync is non-null. Once it
                // completes, the result is sent if it is not empty and the handle is dropped.
                if(m_keyboardSync != null && m_keyboardSync.IsCompleted)
                {
                    // Passes 52 (two lines of 26) as the length argument.
                    string result = Game.GetKeyboardResult(m_keyboardSync, ChatMessage.MaxCharLine * 2);
                    if (result != null && result.Length > 0)
                    {
                        SendMessage(m_chatTypeSelected, result, world.Player.Location, world.Player.GlobalID, runTime);
                        m_entryBoxMessage.Text.Length = 0;
                    }
                    m_keyboardSync = null;
                }
                else if (Game.Controller.Use(ActionIn.Activate))
                {
                    // start
                    string description = "Limit notes to " + ChatMessage.MaxCharLine * 2 + " characters.";
                    // Opens the keyboard pre-filled with whatever is in the entry box.
                    m_keyboardSync = Game.StartShowKeyboard("Carrier Message", description, m_entryBoxMessage.Text.ToString());
                }
                else if (Game.Controller.Use(ActionIn.Activate))
                {
                    // quickie
                    if (m_entryBoxMessage.Text.Length > 0)
                    {
                        SendMessage(m_chatTypeSelected, m_entryBoxMessage.Text.ToString(), world.Player.Location, world.Player.GlobalID, runTime);
                        m_entryBoxMessage.Text.Length = 0;
                    }
                }
                else if(Game.Controller.Scroll(ActionIn.SelectRight))
                {
                    // Passes the bounds 0 and 1 to MathUtil.Cycle when stepping the selected chat
                    // type.
                    int next = MathUtil.Cycle((int)m_chatTypeSelected + 1, 0, 1);
                    m_chatTypeSelected = (ChatType)next;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                {
                    int next = MathUtil.Cycle((int)m_chatTypeSelected - 1, 0, 1);
                    m_chatTypeSelected = (ChatType)next;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectUp))
                {
                    // Scrolling is bounded by the rows shown last frame minus 3. With 6 rows
                    // shown, the offset goes from 0 to 3. With 3 or fewer rows shown, it is pinned
                    // at 0.
                    int next = MathUtil.Min(m_chatLogOffset - 1, m_currentLogCount - TextLines + 3);
                    next = MathUtil.Max(next, 0);
                    m_chatLogOffset = next;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectDown))
                {
                    int next = MathUtil.Min(m_chatLogOffset + 1, m_currentLogCount - TextLines + 3);
                    next = MathUtil.Max(next, 0);
                    m_chatLogOffset = next;
                }
                // Checked outside the else-if chain, so closing works even on a frame that also
                // handled other input.
                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    Game.Scenarios.DeactivateChatOverlay(runTime);
                }
                // Rebuilt every frame, so the label always shows the current selection followed by
                // " - ".
                m_entryBoxType.Text.Length = 0;
                m_entryBoxType.Text.Append(m_chatTypeSelected);
                m_entryBoxType.Text.Append(" - ");
                m_entryBoxType.Cull = false;
                m_entryBoxMessage.Cull = false;
                m_vignetteEntry.Cull = false;
                m_vignetteEntry.Tint = new Color(0.0f, 0.0f, 0.0f, 0.10f);
                m_vignetteLog.Cull = false;
                m_vignetteLog.Tint = new Color(0.0f, 0.0f, 0.0f, 0.10f);
                m_vignetteLog.Cull = false;
                m_vignetteNames.Tint = new Color(0.0f, 0.0f, 0.0f, 0.10f);
                m_vignetteNames.Cull = false;
                // With the cap at 0 the fade term is 0 and every visible row draws at full
                // opacity. After the overlay closes, the cap grows by frame time, so the fade
                // returns gradually.
                m_minTimeFade = 0.0f;
            }
            else
            {
                // Only the entry box and vignettes are hidden. Log rows stay visible and keep
                // fading.
                m_entryBoxType.Cull = true;
                m_entryBoxMessage.Cull = true;
                m_vignetteEntry.Cull = true;
                m_vignetteLog.Cull = true;
                m_vignetteNames.Cull = true;
            }

            // process incoming messages
            ProcessIncoming(runTime, world);

            // process log
            float alpha = 1.0f;
            // Rows lose a sixth of opacity each: 1.0, 0.83 and so on down to 0.17 for the sixth.
            float deltaAlpha = 1.0f / TextLines;
            DateTime runTimeHost = runTime.HostTime;
            // The skip counter goes down for every slot walked while it is above zero, live or
            // not.
            int logOffset = m_chatLogOffset;
            int logline = 0;
            // Walks from the newest slot down to index 0. The second loop then continues from slot
            // 99 down to m_lastMsgIdx to cover the part of the ring that has wrapped.
            for(int i=m_lastMsgIdx - 1; i>=0 && logline<TextLines; i--)
            {
                if (logOffset == 0)
                {
                    if (m_messages[i].Alive)
                    {
                        TimeSpan timeViewed = runTimeHost - m_messages[i].TimeReceived;
                        float elapsedSec = ((float)timeViewed.TotalMilliseconds) * 0.001f;
                        // Age over 30 s gives 0 to 1, capped by m_minTimeFade/10. For a message 15
                        // s old with the cap at 1, x = 0.5.
                        float alphaFade = MathUtil.Saturate(MathUtil.Min(elapsedSec * (1.0f / 30.0f), m_minTimeFade * 0.1f));
                        // Squaring makes the fade slow at first: x = 0.5 gives 0.75 visible, and x
                        // = 1 (30 s) gives 0.
                        alphaFade = 1.0f - (alphaFade * alphaFade);
                        Vector4 nearColor = m_messages[i].FactionColor;
                        // Opacity combines age fade with row position. A 15 s-old message in the
                        // second row gets 0.75 × 0.83 ≈ 0.62.
                        nearColor.W = alphaFade * alpha;
                        Color tint = new Color(nearColor);
                        ScreenText captainName = m_captainNameText[logline];
                        captainName.Text.Length = 0;
                        captainName.Text.Append(m_messages[i].CaptainName);
                        captainName.Text.Append(":");
                        captainName.Tint = tint;
                        captainName.Cull = false;
                        ScreenText gamerTag = m_gamerTagText[logline];
                        gamerTag.Text.Length = 0;
                        gamerTag.Text.Append('(');
                        gamerTag.Text.Append(m_messages[i].GamerID);
                        gamerTag.Text.Append(") ");
                        gamerTag.Tint = tint;
                        // Gamer tags are shown only while the overlay is open. Captain names and
                        // message text stay visible.
                        gamerTag.Cull = !m_active;
                        ScreenText text1 = m_messageText1[logline];
                        text1.Text.Length = 0;
                        text1.Text.Append(m_messages[i].Message1.ToString());
                        text1.Tint = tint;
                        text1.Cull = false;
                        text1 = m_messageText2[logline];
                        text1.Text.Length = 0;
                        text1.Text.Append(m_messages[i].Message2.ToString());
                        text1.Tint = tint;
                        text1.Cull = false;
                        logline++;
                        // The row counter and the opacity step advance only for live slots, so
                        // empty slots leave no gaps.
                        alpha -= deltaAlpha;
                    }
                }
                else
                {
                    logOffset--;
                }
            }
            // just need to catch up the beginning if overlapping
            for(int i=MaxMessages-1; i>=m_lastMsgIdx && logline<TextLines; i--)
            {
                // Same row-filling logic as the first loop, applied to the slots above
                // m_lastMsgIdx. These hold older messages once the ring has wrapped. The tint here
                // is white, not the faction colour.
                if (logOffset == 0)
                {
                    if (m_messages[i].Alive)
                    {
                        TimeSpan timeViewed = runTimeHost - m_messages[i].TimeReceived;
                        float elapsedSec = ((float)timeViewed.TotalMilliseconds) * 0.001f;
                        float alphaFade = MathUtil.Saturate(MathUtil.Min(elapsedSec * (1.0f / 30.0f), m_minTimeFade * 0.1f));
                        alphaFade = 1.0f - (alphaFade * alphaFade);
                        Color tint = new Color(1.0f, 1.0f, 1.0f, alphaFade * alpha);
                        ScreenText captainName = m_captainNameText[logline];
                        captainName.Text.Length = 0;
                        captainName.Text.Append(m_messages[i].CaptainName);
                        captainName.Text.Append(":");
                        captainName.Tint = tint;
                        captainName.Cull = false;
                        ScreenText gamerTag = m_gamerTagText[logline];
                        gamerTag.Text.Length = 0;
                        gamerTag.Text.Append('(');
                        gamerTag.Text.Append(m_messages[i].GamerID);
                        gamerTag.Text.Append(") ");
                        gamerTag.Tint = tint;
                        gamerTag.Cull = !m_active;
                        ScreenText text1 = m_messageText1[logline];
                        text1.Text.Length = 0;
                        text1.Text.Append(m_messages[i].Message1.ToString());
                        text1.Tint = tint;
                        text1.Cull = false;
                        text1 = m_messageText2[logline];
                        text1.Text.Length = 0;
                        text1.Text.Append(m_messages[i].Message2.ToString());
                        text1.Tint = tint;
                        text1.Cull = false;
                        logline++;
                        alpha -= deltaAlpha;
                    }
                }
                else
                {
                    logOffset--;
                }
            }
            // Hides any rows that got no message this frame, so rows from earlier frames do not
            // linger.
            for (int i = logline; i < TextLines; ++i)
            {
                ScreenText captainName = m_captainNameText[i];
                captainName.Cull = true;
                ScreenText gamerTag = m_gamerTagText[i];
                gamerTag.Cull = true;
                ScreenText message = m_messageText1[i];
                message.Cull = true;
                message = m_messageText2[i];
                message.Cull = true;
            }
            // Saved for the scroll bounds in the next frame's input handling.
            m_currentLogCount = logline;
            // Added after the log pass. While the overlay is open, the value is reset to 0 next
            // frame before it is used.
            m_minTimeFade += runTime.FrameTime;
        }

        /// <summary>
        /// Handles only the events queued when the call starts. Events re-queued during the loop
        /// wait for the next call and are not looped over again now.
        /// </summary>
        public void ProcessIncoming(RunTime runTime, World world)
        {
            DateTime timeNow = runTime.HostTime;
            Faction playerFaction = world.Player.Faction;
            // process incoming messages
            for (int i = m_incoming.Count; i>0; i--)
            {
                // The event is popped first, and any event that is neither delivered nor re-queued
                // below is discarded.
                ChatEvent nextEvent = m_incoming.PopFront();
                // Events whose sender is not found as a player instance are dropped.
                PlayerInstance otherCarrier = world.GetPlayerInstance(nextEvent.Sender);
                if (otherCarrier != null)
                {
                    WorldLocation playerLoc = world.Player.Location;
                    Vector3 relativeSend = playerLoc.RelativePositionWrap(nextEvent.Location);
                    float relDistance = relativeSend.Length();
                    // FactionNear events are kept only when the sender is in the player's faction.
                    // Every other type passes this check.
                    if (nextEvent.ChatType != ChatType.FactionNear || otherCarrier.Faction == playerFaction)
                    {
                        // has time passed, such that world.Player should see it without it being transmitted?
                        float elapsedSec = (float)(timeNow - nextEvent.Date).TotalSeconds;
                        relDistance = world.Player.Location.RelativePositionWrap(nextEvent.Location).Length();
                        // Positive once the elapsed time exceeds the travel time. Sent 1 s ago
                        // from 3000 m away: 1 − 1.5 = −0.5, so it is not due yet.
                        float delay = elapsedSec - relDistance * ChatTravelSpeedInv;

                        // Starts the sender's delivery countdown at most once per pending message.
                        // The countdown applies only beyond 30 m or for the player's own id. In
                        // the example above, TimeToNextMessage becomes 0.5.
                        if (!otherCarrier.MessageDeliveryActive && (relDistance > 30.0f || world.Player.GlobalID.ID == otherCarrier.GlobalID.ID))
                        {
                            otherCarrier.MessageDeliveryActive = true;
                            otherCarrier.TimeToNextMessage = MathUtil.Max(0.0f, (-delay));
                        }

                        // Due messages go into the ring stamped with their send date and the local
                        // arrival time. The age fade uses that arrival time.
                        if (delay > 0.0f)
                        {
                            otherCarrier.MessageDeliveryActive = false;
                            AddMessage(nextEvent.Date, runTime.HostTime, otherCarrier.Name, otherCarrier.GamerTag, otherCarrier.Faction, nextEvent.Message, nextEvent.ChatType);
                            Game.Sounds.PlaySound(BirdFlap, 0, false, otherCarrier.BirdMessenger.Spatial);
                        }
                        else
                        {
                            // Not yet due, so the event goes back to the end of the queue to be
                            // checked on a later frame.
                            m_incoming.PushBack(nextEvent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes every sprite, then each text in m_allText order, and flushes once so the whole
        /// overlay draws as one batch.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            renderer.Push(m_allSprite);
            for (int i=0, e=m_allText.Count; i<e; i++)
            {
                ScreenText text = m_allText[i];
                renderer.Push(text);
            }
            renderer.FlushSprites();
        }
    }
}
