/*
 * Keeps a rolling on-screen log of spell messages and syncs them as binary events. Local messages
 * from SendMessage and remote ones read by Import both land in an incoming list. Update drains
 * that list through ProcessIncoming into a fixed ring of 100 pooled SpellMessage slots, keeping
 * only events within 100 units of the world offset. Update then fills up to 12 fading ScreenText
 * rows plus a 100-entry archive, and Draw pushes the rows to the renderer. Spell-flagged events
 * are also queued in Outgoing, which Export writes out and empties, so Export only carries sends
 * made before it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Network form of one log entry. The constructor, Import and Export all use the same field
    /// order: ID as an int, location, flag as a byte, message string, then date ticks as a long.
    /// Changing one of them without the others breaks the stream.
    /// </summary>
    public struct SpellMessageEvent
    {
        public GlobalID   ID;
        public WorldLocation    Location;
        public SpellLogFlag     Flag;
        public string           Message;
        public DateTime         Date;

        public SpellMessageEvent(BinaryReader br)
        {
            ID    = new GlobalID( br.ReadInt32() );
            Location = new WorldLocation( br );
            Flag     = (SpellLogFlag)br.ReadByte();
            Message  = br.ReadString();
            Date     = new DateTime( br.ReadInt64() );
        }

        /// <summary>
        /// Overwrites this value in place, reusing the existing Location through its own Import
        /// instead of constructing a new one as the constructor does.
        /// </summary>
        public void Import( BinaryReader br )
        {
            ID    = new GlobalID( br.ReadInt32() );
            Location.Import( br );
            Flag     = (SpellLogFlag)br.ReadByte();
            Message  = br.ReadString();
            Date     = new DateTime( br.ReadInt64() );
        }

        public void Export( BinaryWriter bw )
        {
            // Only the numeric ID is written, matching the single Int32 that the reading side
            // passes to the GlobalID constructor.
            bw.Write( ID.ID );
            Location.Export( bw );
            bw.Write( (byte)Flag );
            bw.Write( Message );
            bw.Write( Date.Ticks );
        }
    }

    /// <summary>
    /// Pooled ring slot; Alive stays false until the first SetMessage, and Update skips any slot
    /// that is not alive.
    /// </summary>
    public class SpellMessage
    {
        public bool             Alive;
        public SpellLogFlag     Flag;
        public StringBuilder    Message;
        public DateTime         Time;        
        public GlobalID         ID;

        public SpellMessage()
        {
            this.Alive          = false;
            this.Flag           = SpellLogFlag.ERROR;
            this.Message        = new StringBuilder( 256 );
            this.Time           = new DateTime();
            this.ID             = new GlobalID( 0, TargetableFlag.Undefined, 0 );
        }

        public void SetMessage( DateTime time, string msg, SpellLogFlag flag, GlobalID globalID )
        {
            this.Alive          = true;
            this.Flag           = flag;
            // Clearing Length and then appending reuses the builder allocated with capacity 256 in
            // the constructor.
            this.Message.Length = 0;
            this.Message.Append( msg );
            this.Time           = time;
            this.ID             = globalID;
        }
    }

    public class SpellLog : Scenario
    {
        /// <summary>
        /// Ring size for m_messages and the size of the archive m_allText; TextLines is the number
        /// of visible rows.
        /// </summary>
        private const int           MaxMessages         = 100;
        public const  int           TextLines           = 12;
        private const float         MaxViewDst          = 100.0f;

        //DATA
        private List< SpellMessage >        m_messages  = new List< SpellMessage >( MaxMessages );
        private ScreenSprite                m_vignetteLog;
        private List< ScreenText >          m_messageText  = new List< ScreenText >( TextLines );
        private List< ScreenText >          m_allText = new List<ScreenText>( MaxMessages );
        private List< ScreenSprite >        m_allSprite;
        public List< ScreenText >           Text { get { return m_allText; } }

        /// <summary>
        /// Index of the next slot AddMessage will write; once the ring has wrapped, it holds the
        /// oldest entry.
        /// </summary>
        private int                         m_lastMsgIdx;
        private bool                        m_topAlignment;
        private Vector2                     m_textScale;
        private Vector2                     m_position;
        /// <summary>
        /// Upper bound fed to the fade's Min; it starts at 10 seconds and grows by the frame time
        /// on each Update.
        /// </summary>
        private float                       m_minTimeFade;
        /// <summary>
        /// Spell-flagged events waiting for Export, which clears the queue after writing it.
        /// </summary>
        public Deque< SpellMessageEvent >   Outgoing;
        /// <summary>
        /// Events from SendMessage and Import waiting for ProcessIncoming to filter them into the
        /// ring.
        /// </summary>
        private List< SpellMessageEvent >    m_incoming;
        /// <summary>
        /// Number of ring slots Update skips before it starts filling rows; SwitchModeEnd resets it
        /// to 0.
        /// </summary>
        private int                         m_logOffset;

        //DEPENDENCIES
        private GameManager                 Game { get; set; }
        private bool                        m_active;

        public SpellLog( GameManager game, Vector2 position, Vector2 scale, bool top )
        {
            Game            = game;
            m_topAlignment  = top;
            m_textScale     = scale;
            m_position      = position;

            // Every pool is filled up front, so Update only rewrites existing objects.
            int a, i;
            for( a = 0; a < MaxMessages; ++a ) {
                SpellMessage msg = new SpellMessage();
                m_messages.Add( msg );
            }

            FontGroup font = Palette.Font;

            for( i = 0; i < TextLines; ++i ) {
                ScreenText screenText = new ScreenText( font );
                screenText.Position = position;
                m_messageText.Add( screenText );
            }

            for( a = 0; a < MaxMessages; ++a ) {
                ScreenText screenText = new ScreenText( font );
                // Archive entries show this placeholder until the first Update rewrites or empties
                // them.
                screenText.Text.Append( "..." );
                m_allText.Add( screenText );
            }

            m_allSprite = new List<ScreenSprite>( 10 );
            ScreenSprite sprite = new ScreenSprite( new Handle<Texture2D>( "tl_white" ) );
            m_vignetteLog = sprite;
            
            m_allSprite.Add( sprite );

            // Runs after the vignette sprite and the text rows exist, since Reposition writes to
            // both; the log starts right-justified.
            this.Reposition( position, scale, top, false );

            m_minTimeFade       = 10.0f;
            m_lastMsgIdx        = 0;

            this.Outgoing       = new Deque< SpellMessageEvent >( MaxMessages );
            this.m_incoming     = new List< SpellMessageEvent >( MaxMessages );

            m_logOffset            = 0;
            m_active            = false;
        }

        public void Reposition( Vector2 position, Vector2 scale, bool top, bool leftAlign )
        {
            m_topAlignment      = top;
            m_textScale         = scale;
            m_position          = position;

            ScreenText.Justification justification  = leftAlign ? ScreenText.Justification.Left : ScreenText.Justification.Right;

            // Rows split scale.Y evenly and are spaced at 0.9 of a row's height; for example,
            // scale.Y 0.24 gives a font height of 0.02 and a spacing of 0.018.
            float fontSize              = scale.Y / SpellLog.TextLines;
            Vector2 vecOffset           = new Vector2( 0.0f, fontSize * 0.9f );
            Vector2 vecFontScale        = new Vector2( scale.X, fontSize );

            Vector2 pos = position;

            m_vignetteLog.Position      = pos;
            // An origin X of 1 anchors the vignette by its right edge at position, matching
            // right-justified text; 0 anchors it by its left edge.
            m_vignetteLog.Origin        = new Vector2( leftAlign ? 0.0f : 1.0f, 0.0f );
            m_vignetteLog.Scale         = new Vector2( scale.X, fontSize * SpellLog.TextLines );

            Vector2 vecText = new Vector2( pos.X, pos.Y );

            for( int i = 0; i < SpellLog.TextLines; ++i ) {
                ScreenText text     = m_messageText[i];

                Vector2 textPos     =  vecText + vecOffset * i;

                // Bottom alignment mirrors the row's Y about 1.0 and lifts it by one font height.
                // For example, row 2 at position.Y 0.1 with spacing 0.018 sits at 0.136, or at 1 -
                // 0.136 - 0.02 = 0.844 when bottom-aligned.
                textPos.Y           = m_topAlignment ?
                                      textPos.Y : 
                                      1.0f - textPos.Y - vecFontScale.Y;

                text.Position       = textPos;
                text.Alignment      = justification;
                text.Scale          = vecFontScale;
            }
        }

        public void Export( BinaryWriter bw )
        {
            // The count is written first so Import knows how many events follow.
            int outgoingSize = Outgoing.Count;

            bw.Write( outgoingSize );

            for( int a = 0; a < outgoingSize; ++a ) {
                Outgoing[a].Export( bw );
            }

            // Written events are removed, so each queued event goes out in only one Export.
            Outgoing.Clear();
        }

        /// <summary>
        /// Appends rather than replaces, so imported events wait alongside local ones until the
        /// next ProcessIncoming. The reader must be positioned at a count written by Export.
        /// </summary>
        public void Import( BinaryReader br )
        {
            int size = br.ReadInt32();

            for( int a=0;a<size;++a) 
                m_incoming.Add( new SpellMessageEvent( br ) );
        }

        private void AddMessage( DateTime time, string msg, SpellLogFlag flag, GlobalID globalID )
        {
            // Overwrites the slot at m_lastMsgIdx and advances the index, wrapping from 99 back to
            // 0, so the 101st message replaces the first.
            m_messages[m_lastMsgIdx].SetMessage( time, msg, flag, globalID );

            if( m_lastMsgIdx + 1 < MaxMessages )
                m_lastMsgIdx++;
            else
                m_lastMsgIdx = 0;
        }

        public void SendMessage( string msg, Targetable target, SpellLogFlag flag )
        {
            SpellMessageEvent chatEvent;

            chatEvent.ID        = target.GlobalID;
            chatEvent.Flag      = flag;
            chatEvent.Message   = msg;
            chatEvent.Date      = DateTime.Now;
            chatEvent.Location  = target.Location;

            // Only Spell messages go out through Export, but every flag is also queued locally, so
            // the sender sees its own message after the next ProcessIncoming.
            if(flag == SpellLogFlag.Spell)
                Outgoing.PushBack( chatEvent );

            PushEvent( ref chatEvent );
        }        

        private void PushEvent( ref SpellMessageEvent chatEvent ) 
        {
            m_incoming.Add( chatEvent );
        }

        public override void SwitchModeStart( RunTime runTime )
        {
            m_active        = true;
        }

        public override void SwitchModeEnd( RunTime runTime )
        {
            m_active        = false;
            // Leaving the mode also drops any scroll offset.
            m_logOffset        = 0;
        }

        public override void Update( RunTime runTime )
        {
            World world = Game.World;

            // Both filters compare the flag's numeric value: rows show only flags at or below
            // ERROR, and the archive only flags at or below Discovered.
            SpellLogFlag ignoreLogFlag  = SpellLogFlag.ERROR;
            SpellLogFlag archiveLogFlag = SpellLogFlag.Discovered;

            // Incoming events are drained first, so messages sent or imported since the last frame
            // appear in this frame's rows.
            this.ProcessIncoming( world );
            

            //[DRAW TEXT]
            float fadeCoef   = 1.0f;
            // Each drawn row dims the next by one twelfth, so row k gets an extra factor of 1 -
            // k/12; row 2, for example, gets about 0.83.
            float fDecayRate = 1.0f / SpellLog.TextLines;
            // The scroll count is used up by every slot visited while it is nonzero, alive or not,
            // before any row is filled.
            int nScrollPos          = m_logOffset;

            int nTotalDrawn = 0;

            // Walks slots from m_lastMsgIdx down to 0; the next loop continues from 99 down to
            // just above m_lastMsgIdx. Each slot is visited at most once, and both loops stop
            // after 12 rows.
            for( int i = m_lastMsgIdx; i >= 0 && nTotalDrawn < SpellLog.TextLines; --i ) {
                if( nScrollPos == 0 ) {
                    if( m_messages[i].Alive
                        && m_messages[i].Flag <= ignoreLogFlag ) {
                        TimeSpan timeSpan = ( DateTime.Now - m_messages[i].Time );
                        float time = (float)timeSpan.TotalMilliseconds * 0.001f;
                        // Age in seconds, capped by m_minTimeFade, scaled by 0.1 and then
                        // saturated, so it reaches 1 once a message is ten seconds old.
                        float timeFadeCoef = MathUtil.Saturate( MathUtil.Min( time, m_minTimeFade )
                                                              * 0.1f );

                        // Squaring gives an ease-out fade: a 5-second-old message gets 1 - 0.5² =
                        // 0.75 opacity, and a 10-second-old one gets 0.
                        timeFadeCoef = 1.0f - ( timeFadeCoef * timeFadeCoef );

                        Color fontColor = new Color( 1, 1, 1, timeFadeCoef * fadeCoef );

                        ScreenText text = m_messageText[nTotalDrawn];
                        text.Text.Length = 0;
                        text.Text.Append( m_messages[i].Message );
                        text.Tint = fontColor;
                        text.Cull = false;

                        nTotalDrawn  += 1;
                        fadeCoef     -= fDecayRate;
                    }
                }
                else {
                    --nScrollPos;
                }
            }

            // The same row filling continues through the wrapped upper part of the ring.
            for( int i = MaxMessages-1; i > m_lastMsgIdx && nTotalDrawn < SpellLog.TextLines; --i ) {
                if( nScrollPos == 0 ) {
                    if( m_messages[i].Alive
                        & m_messages[i].Flag <= ignoreLogFlag ) {
                        float time = (float)( DateTime.Now - m_messages[i].Time ).TotalMilliseconds * 0.001f;
                        float timeFadeCoef = MathUtil.Saturate( MathUtil.Min( time, m_minTimeFade )
                                                              * 0.1f );

                        timeFadeCoef     = 1.0f - ( timeFadeCoef * timeFadeCoef );

                        Color fontColor = new Color( 1, 1, 1, timeFadeCoef * fadeCoef );

                        ScreenText text     = m_messageText[nTotalDrawn];
                        text.Text.Length    = 0;
                        text.Text.Append(m_messages[i].Message);
                        text.Tint           = fontColor;
                        text.Cull           = false;

                        nTotalDrawn  += 1;
                        fadeCoef     -= fDecayRate;
                    }
                }
                else {
                    --nScrollPos;
                }
            }

            // Rows that received no message this frame are marked culled, so their earlier text is
            // not shown as current.
            for( int i = nTotalDrawn; i < SpellLog.TextLines; ++i ) {
                ScreenText text = m_messageText[i];
                text.Cull = true;
            }

            // The archive pass repeats the same traversal over up to 100 entries with the wider
            // Discovered filter. nScrollPos carries over whatever skip count the row pass left.
            int nTotalRecorded = 0;

            for( int i = m_lastMsgIdx; i >= 0 && nTotalRecorded < SpellLog.MaxMessages; --i ) {
                if( nScrollPos == 0 ) {
                    if( m_messages[i].Alive
                        & m_messages[i].Flag <= archiveLogFlag ) {
                        ScreenText archive      = m_allText[nTotalRecorded];
                        archive.Text.Length     = 0;
                        archive.Text.Append( m_messages[i].Message );

                        nTotalRecorded         += 1;
                    }
                }
                else {
                    --nScrollPos;
                }
            }

            for( int i = SpellLog.MaxMessages - 1; i > m_lastMsgIdx && nTotalRecorded < SpellLog.MaxMessages; --i ) {
                if( nScrollPos == 0 ) {
                    if( m_messages[i].Alive
                        & m_messages[i].Flag <= archiveLogFlag ) {
                        ScreenText archive      = m_allText[nTotalRecorded];
                        archive.Text.Length     = 0;
                        archive.Text.Append( m_messages[i].Message );

                        nTotalRecorded         += 1;
                    }
                }
                else {
                    --nScrollPos;
                }
            }

            // Empties unused archive entries so that text from a longer earlier archive does not
            // remain.
            for( int i = nTotalRecorded; i < SpellLog.MaxMessages; ++i ) {
                ScreenText archive  = m_allText[i];
                archive.Text.Length = 0;
            }

            // Because the cap starts at 10 and only grows, it never changes the saturated fade,
            // which already reaches 1 at ten seconds.
            m_minTimeFade += runTime.FrameTime;
        }

        public void ProcessIncoming( World world )
        {
            // The count is taken before the loop and the list is cleared afterwards, so each
            // queued event is handled once per drain.
            int eventsIn = m_incoming.Count;

            for( int a = 0; a < eventsIn; ++a ) {
                SpellMessageEvent e = m_incoming[a];
                // The distance is measured with wraparound from the world offset; events at
                // MaxViewDst or farther are dropped rather than logged.
                float dist = world.WorldOffset.RelativePositionWrap( e.Location ).Length();

                if( dist < SpellLog.MaxViewDst ) {
                    this.AddMessage( e.Date, e.Message, e.Flag, e.ID );
                }
            }

            m_incoming.Clear();
        }

        public override void Draw( Renderer renderer, RunTime runTime )
        {
            // Pushes all twelve rows each frame, including those Update marked as culled, then
            // flushes the queued sprites.
            int countText = m_messageText.Count;

            for( int i = 0; i < countText; ++i ) {
                ScreenText screenText = m_messageText[i];
                renderer.Push( screenText );
            }

            renderer.FlushSprites();
        }

    }

}
