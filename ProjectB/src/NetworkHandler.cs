/*
 * Wraps an XNA NetworkSession so one peer can host and others can find and join. Update is the
 * main per-frame loop. It first finishes any pending asynchronous find or join. It then writes
 * outgoing records through one shared PacketWriter: the host's time sync and town data, chat, the
 * spell log, spell and effect events, and per-player state and transforms. Next it pumps the
 * session. Finally it reads each incoming packet's leading UpdateType byte and dispatches it into
 * the world and scenarios. Session events raised during the pump keep the world's players, bot
 * ownership and sync flags in step with who is in the session.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;

namespace ProjectB
{
	public class NetworkHandler
	{
		public const int MaxGamers = 16;
		/// <summary>
		/// Seconds between session searches. Update also uses it as the longest a host may go
		/// without sending a time sync.
		/// </summary>
		const float TimeBetweenJoinTries = 60;
		const NetworkSessionType NetworkType = NetworkSessionType.PlayerMatch;

		GameManager Game;
		/// <summary>
		/// Null whenever no session is open. Connected, LocalIsHost and most methods key off this.
		/// </summary>
		NetworkSession Session;
		public string ErrorMessage;

		/// <summary>
		/// One writer and one reader are reused for every packet. Each record is written just
		/// before the SendData call that sends it.
		/// </summary>
		PacketWriter PacketWriter;
		PacketReader PacketReader;

		/// <summary>
		/// Set when gamers join, leave or change host, or when a peer asks. The host then sends a
		/// time sync at most once every 0.25 s.
		/// </summary>
		public bool SendTimeSync = true;
		float m_timeSinceSync = 0;
		/// <summary>
		/// Leftover seconds of the transform tick, carried between frames so the 0.05 s step does
		/// not drift.
		/// </summary>
		float m_tickTime = 0;

		float m_timeSinceJoin = 0;

		/// <summary>
		/// Non-null only while an asynchronous find or join is pending. Update ends and clears
		/// them.
		/// </summary>
		IAsyncResult m_sessionSearching;
		IAsyncResult m_sessionJoin;
		/// <summary>
		/// Result of the last completed search. It is cleared when a join starts or when any gamer
		/// joins.
		/// </summary>
		AvailableNetworkSessionCollection m_sessions;
		Dictionary<string, int> m_kickedPlayers;

		/// <summary>
		/// Starts at the full interval so the first GetSessions call can search at once.
		/// </summary>
		float m_timeSinceJoinTry = TimeBetweenJoinTries;

		public bool SessionsReturned() {return null != m_sessions;}
		public bool WaitingForAsyncEvent
		{
			get {return null != m_sessionJoin || null != m_sessionSearching;}
		}

		public int AvailableSessionCount
		{
			get
			{
				if(null == m_sessions)
				{
					return 0;
				}
				else
				{
					return m_sessions.Count;
				}
			}
		}
		/// <summary>
		/// The AvailableSession accessors return 0 or null for an index at or past the end of the
		/// listing, or when no search result is held.
		/// </summary>
		public int AvailableSessionProperty(int index)
		{
			if(null == m_sessions || m_sessions.Count <= index)
			{
				return 0;
			}
			
			// Slot 0 of a hosted session's properties carries the host's world seed, set in
			// HostSession. A missing value reads as 0.
			int? prop = m_sessions[index].SessionProperties[(int)SessionProperty.MapRating];
			
			return null == prop ? 0 : (int)prop;
		}
		
		public string AvailableSessionTag(int index)
		{
			if(null == m_sessions || m_sessions.Count <= index)
			{
				return null;
			}
			
			return m_sessions[index].HostGamertag;
		}
		
		public int AvailableSessionQuality(int index)
		{
			if(null == m_sessions || m_sessions.Count <= index)
			{
				return 0;
			}
			
			return m_sessions[index].QualityOfService.AverageRoundtripTime.Milliseconds;
		}

		public bool Connected
		{
			get {return null != Session;}
		}
		public bool ConnectedWithPlayers
		{
			get {return null != Session && Session.RemoteGamers.Count > 0;}
		}
		public bool LocalIsHost
		{
			get {return null != Session && Session.IsHost;}
		}

		float m_bpsSent = 0;
		float m_bpsReceived = 0;
	
		public float BytesPerSecondReceived
		{
			get {return m_bpsReceived;}
		}
		public float BytesPerSecondSent
		{
			get {return m_bpsSent;}
		}

		public System.Threading.ManualResetEvent SessionUpdateEvent;
		EventPool m_events;

		public NetworkHandler(GameManager game)
		{
			Game = game;
			Session = null;

			PacketWriter = new PacketWriter();
			PacketReader = new PacketReader();

			m_kickedPlayers = new Dictionary<string, int>(10);

			SendTimeSync = true;
			m_timeSinceSync = 0;

			m_events = new EventPool();

			m_sessionJoin = null;
			m_sessionSearching = null;
			m_sessions = null;

			m_timeSinceJoin = 0;
			m_timeSinceJoinTry = TimeBetweenJoinTries;

			// Registered on the static event so an accepted invite can move this handler into
			// another session.
			NetworkSession.InviteAccepted += InviteAcceptedEvent;
		}

		/// <summary>
		/// One list reused by AllGamerData. Each get clears and refills it, so callers should not
		/// hold it across gets.
		/// </summary>
		List<NetworkGamerData> m_temporaryGamerData;

		public List<NetworkGamerData> AllGamerData
		{
			get
			{
				if(null == m_temporaryGamerData)
				{
					m_temporaryGamerData = new List<NetworkGamerData>(MaxGamers);
				}

				m_temporaryGamerData.Clear();
	
				if(Connected)
				{
					int count = Session.AllGamers.Count;
					for(int g = 0; g < count; ++g)
					{
						NetworkGamer gamer = Session.AllGamers[g];
						if(null != gamer)
						{
							NetworkGamerData temporaryGamerData = new NetworkGamerData();
							temporaryGamerData.GamerTag = gamer.Gamertag;
							temporaryGamerData.Ping = gamer.RoundtripTime.Milliseconds;
							temporaryGamerData.IsTalking = gamer.IsTalking;
							temporaryGamerData.IsHost = gamer.IsHost;
							temporaryGamerData.IsLocal = gamer.IsLocal;
							temporaryGamerData.UserId = gamer.Id;
							m_temporaryGamerData.Add(temporaryGamerData);
						}
					}
				}
	
				return m_temporaryGamerData;
			}
		}
		/// <summary>
		/// Unlike GetGamerData, these two call straight into Session, so they need an open session.
		/// Ids are cast to byte for FindGamerById.
		/// </summary>
		public bool GamerExists(int networkID)
		{
			return null != Session.FindGamerById((byte)networkID);
		}
		public NetworkGamer GetGamer(int networkID)
		{
			return Session.FindGamerById((byte)networkID);
		}

		/// <summary>
		/// Voice is toggled from the first local gamer toward the given gamer. A null gamer does
		/// nothing.
		/// </summary>
		public void EnableVoice(NetworkGamer gamer, bool enabled)
		{
			LocalNetworkGamer local = Session.LocalGamers[0];
			if(null != local && null != gamer)
			{
				local.EnableSendVoice(gamer,enabled);
			}
		}
		/// <summary>
		/// Returns a freshly constructed, unfilled NetworkGamerData when not connected or when the
		/// id is unknown.
		/// </summary>
		public NetworkGamerData GetGamerData(int networkID)
		{
			NetworkGamerData result = new NetworkGamerData();

			if(Connected)
			{
				NetworkGamer gamer = Session.FindGamerById((byte)networkID);
				if(null != gamer)
				{
					result.GamerTag = gamer.Gamertag;
					result.Ping = gamer.RoundtripTime.Milliseconds;
					result.IsTalking = gamer.IsTalking;
					result.IsHost = gamer.IsHost;
					result.IsLocal = gamer.IsLocal;
					result.UserId = gamer.Id;
				}
			}

			return result;
		}
		/// <summary>
		/// Calls Wait on the event pool and then pumps the session, without any of the traffic work
		/// that Update does.
		/// </summary>
		public void KeepConnectionAlive()
		{
			if(Connected)
			{
				m_events.Wait();
				Session.Update();
			}
		}
		
		/// <summary>
		/// Order per call: finish async work, send, pump the session, then receive. At most one
		/// pending operation is finished per call, and a completed search takes precedence over a
		/// completed join.
		/// </summary>
		public void Update(RunTime runTime)
		{
			// search for sessions

			if(null != m_sessionSearching && m_sessionSearching.IsCompleted)
			{
				try
				{
					m_sessions = NetworkSession.EndFind(m_sessionSearching);
				}
				catch {}// session end exception
				// A failed EndFind leaves m_sessions as it was. The handle is cleared either way,
				// so WaitingForAsyncEvent goes false.
				m_sessionSearching = null;
			}
			else if(null != m_sessionJoin && m_sessionJoin.IsCompleted)
			{
				try
				{
					Session = NetworkSession.EndJoin(m_sessionJoin);
				}
				catch
				{
					// Pushing the timer one full interval ahead lets GetSessions search again
					// immediately after a failed join.
					m_timeSinceJoinTry += TimeBetweenJoinTries;
					Session = null;
				}
				if(null != Session)
				{
					// Events can be hooked only once the session object exists. A joined session
					// gets them here; a hosted one gets them in HostSession.
					SetupSessionEvents(this);
				}
				m_sessionJoin = null;
			}

			m_timeSinceJoinTry += runTime.FrameTime;

			// Update session, session events etc

			if(null != Session)
			{
				m_timeSinceJoin += runTime.FrameTime;
				
				// A throw anywhere in this sending block skips the rest of this frame's sends, but
				// the session pump and the receive loop below still run.
				try
				{
					m_bpsSent = Session.BytesPerSecondSent;
					m_bpsReceived = Session.BytesPerSecondReceived;
					LocalNetworkGamer localGamer = Session.LocalGamers[0];

					if(null != localGamer)
					{
						// Send delta data	

						if(LocalIsHost)
						{
							// Forces a sync once 60 s pass without one, even if nobody asked.
							bool forceSend = m_timeSinceSync > TimeBetweenJoinTries;

							if(forceSend || (SendTimeSync && m_timeSinceSync > 0.25f))
							{
								TimeSpan roundTrip = localGamer.RoundtripTime;
								// The host stamps its clock ahead by half the round trip. For
								// example, an 80 ms round trip adds 40 ms, which is 400,000
								// TimeSpan ticks.
								int msRoundTrip = (int)(roundTrip.TotalMilliseconds/2);
								long hostTick = Game.RunTime.HostTime.Ticks + (new TimeSpan(0,0,0,0,msRoundTrip)).Ticks;

								m_timeSinceSync = 0;
								SendTimeSync = false;

								PacketWriter.Write((byte)UpdateType.SyncTime);
								PacketWriter.Write(hostTick);
								localGamer.SendData(PacketWriter,SendDataOptions.InOrder);
							}
							else
							{
								m_timeSinceSync += runTime.FrameTime;
							}
						}

						// Town state and events come only from the host. The receive switch also
						// drops them from anyone else.
						if(LocalIsHost)
						{
							bool townStateModified;
							bool townEventModified;
						
							Town.NeedsExport(Game.World.Towns, out townStateModified, out townEventModified);

							if(townStateModified)
							{
								PacketWriter.Write((byte)UpdateType.TownState);
								Town.Export(PacketWriter,Game.World.Towns);
								localGamer.SendData(PacketWriter, SendDataOptions.ReliableInOrder);
							}
							if(townEventModified)
							{
								PacketWriter.Write((byte)UpdateType.TownEvent);
								Town.EventLootOut(PacketWriter,Game.World.Towns);
								localGamer.SendData(PacketWriter, SendDataOptions.Reliable);
							}
						}

						if(Game.Scenarios.Chat.OutgoingReady)
						{
							PacketWriter.Write((byte)UpdateType.Chat);
							Game.Scenarios.Chat.Outgoing.Export(PacketWriter);
							// The flag is cleared once the message is written, so each message
							// goes out once.
							Game.Scenarios.Chat.OutgoingReady = false;
							localGamer.SendData(PacketWriter,SendDataOptions.Chat);
						}
						if(Game.Scenarios.SpellLog.Outgoing.Count > 0)
						{
							PacketWriter.Write((byte)UpdateType.SpellLog);
							Game.Scenarios.SpellLog.Export(PacketWriter);
							localGamer.SendData(PacketWriter,SendDataOptions.ReliableInOrder);
						}

						SpellEventHandler spellEvents = Game.World.SpellEvents;
						if(spellEvents.SpellsOutReady)
						{
							PacketWriter.Write((byte)UpdateType.SpellEvents);
							spellEvents.WriteEvents(PacketWriter);
							localGamer.SendData(PacketWriter, SendDataOptions.ReliableInOrder);
						}

						EffectsNetworkHandler effNetHandler = Game.World.EffectsNetHandler;
						if(effNetHandler.EventsReady)
						{		
							PacketWriter.Write((byte)UpdateType.Effects);
							effNetHandler.WriteEvents(PacketWriter);
							// Effects go with no delivery guarantee or ordering. Player state and
							// events below use ReliableInOrder, and transforms use InOrder.
							localGamer.SendData(PacketWriter, SendDataOptions.None);
						}				
					
						List<PlayerInstance> locals = Game.World.AllLocalInstances;
						for(int l = 0; l < locals.Count; ++l)
						{
							PlayerInstance local = locals[l];

							// Captured before the sends below, so the full-transform choice uses
							// this player's flags as they stood at the start of its turn.
							bool hasEvents = local.FullSyncNeeded | local.EventsReady;

							// Send gamer state data
												
							int syncFlag = local.CurrentSyncFlag();
							// A positive value means there is state to send; what the value
							// encodes is decided in CurrentSyncFlag.
							if(syncFlag > 0)
							{
								PacketWriter.Write((byte)UpdateType.PlayerState);
								local.WriteSync(PacketWriter);
								localGamer.SendData(PacketWriter, SendDataOptions.ReliableInOrder);
							}

							if(local.EventsReady)
							{
								PacketWriter.Write((byte)UpdateType.PlayerEvent);
								local.WriteEvents(PacketWriter);
								localGamer.SendData(PacketWriter, SendDataOptions.ReliableInOrder);
							}

							// Send transform data

							GamerCollection<NetworkGamer> remoteGamers = Session.RemoteGamers;
							int remoteCount = remoteGamers.Count;
							
							bool sailUpdate = local.Ship.ClothFoldUpdateNeeded;

							// A full send goes to every remote gamer in one packet, with the full
							// transform followed by sail details. It then restarts each
							// recipient's timers so the throttled path starts fresh.
							if(local.SendFullTransform | hasEvents)
							{
								// Send everything
								
								local.SendFullTransform = false;
							
								PacketWriter.Write((byte)UpdateType.PlayerTransform);
								local.WritePlayerTransform(PacketWriter);

								PacketWriter.Write((byte)UpdateType.ShipDetails);
								local.Ship.ExportSail(PacketWriter);

								localGamer.SendData(PacketWriter, SendDataOptions.InOrder);

								// Reset full transform tick counters

								for(int r = 0; r < remoteCount; ++r)
								{
									NetworkGamer remoteGamer = remoteGamers[r];	// Full transform to all remote players
									PlayerInstance remotePlayer = Game.World.GetPlayerInstance(remoteGamer.Id);
									if(null != remotePlayer)
									{
										remotePlayer.SendTransformTime = 0;
										remotePlayer.SendFullTicks = 0;
									}
								}
							}
							else
							{
								// Send only transform to remote players, but less often the further away they are
								
								float sendTime = m_tickTime + runTime.FrameTime;
								// Tick is 20hz, and per-player frequency can reduce that down to 5hz
								float minTickTime = 0.05f;							// Maximum transform send frequency....
								// The base tick grows with the remote count, is rounded down to a
								// multiple of 0.05 s, and is held within 0.05–0.2 s. With 4
								// remotes, 0.15/(8000/2400) = 0.045, which rounds to 0 and clamps
								// to 0.05. With 10 remotes it is 0.1125, giving 0.1. With 15 it is
								// 0.16875, giving 0.15.
								float normalTickTime = 0.15f / (8000f/(remoteGamers.Count * 600f));
								float tickTime = MathUtil.Clamp(((int)(normalTickTime/minTickTime))*minTickTime,minTickTime,minTickTime*4);
								// This outer gate runs at the 0.05 s minimum. The per-recipient
								// checks below then apply the longer tickTime.
								if(sendTime > minTickTime)
								{
									sendTime -= minTickTime;
									m_tickTime = sendTime;
									for(int r = 0; r < remoteCount; ++r)
									{
										NetworkGamer remoteGamer = remoteGamers[r];
										PlayerInstance remotePlayer = Game.World.GetPlayerInstance(remoteGamer.Id);
										
										if(null != remotePlayer)
										{
											// Each recipient's interval is tickTime times one plus
											// whole multiples of 200 units of distance. At 300
											// units, 300*0.005 = 1.5 truncates to 1, so sends go
											// every 2×tickTime. Under 200 units they go every
											// tickTime.
											float dist = remotePlayer.Location.RelativePositionWrap(local.Location).Length();
											float adjustedSendTime = dist * 0.005f;

											float nextSendTime = remotePlayer.SendTransformTime + runTime.FrameTime;

											float tickAndDist = tickTime * ((int)adjustedSendTime + 1);

											bool sendNow = nextSendTime > tickAndDist;
						
											// These counters live on the remote player's instance
											// but track what this peer has sent to that recipient.
											int sendFullTicks = remotePlayer.SendFullTicks;
											
	
											if(sendNow)
											{									
												// Subtract time
												nextSendTime -= tickAndDist;

												// Update send-all count
												sendFullTicks += 1;
												const int intervalTransformAll = 10;
												// When the counter passes 10, every 11th send to a
												// recipient is a full one, regardless of distance.
												bool sendAll = sendFullTicks > intervalTransformAll;
												if(sendAll)
												{
													sendFullTicks = 0;
												}

												// Sail details also go on every send to recipients
												// within 256 units while the local ship has a fold
												// update pending.
												bool send_close_all = dist < 256 && sailUpdate;

												// Close or periodic: sail details
												if(send_close_all || sendAll)
												{
													PacketWriter.Write((byte)UpdateType.ShipDetails);
													local.Ship.ExportSail(PacketWriter);
												}
												
												// Distance bands: under 512 units, or on a periodic
												// full send, the whole transform goes; under 4048
												// the medium form; beyond that the short form.
												if(sendAll || dist < 512)
												{
													// Close: everything
													PacketWriter.Write((byte)UpdateType.PlayerTransform);
													local.WritePlayerTransform(PacketWriter);
												}
												else if(dist < 4048)
												{
													// Medium: no rotation
													PacketWriter.Write((byte)UpdateType.PlayerTransformMedium);														
													local.WritePlayerTransformMedium(PacketWriter);
												}															
												else
												{
													// Far: position only
													PacketWriter.Write((byte)UpdateType.PlayerTransformShort);														
													local.WritePlayerTransformShort(PacketWriter);
												}

												// Addressed to this one recipient, unlike the full
												// send above, which goes to everyone.
												localGamer.SendData(PacketWriter, SendDataOptions.InOrder,remoteGamer);
											}

											// Add delta time
											remotePlayer.SendTransformTime = nextSendTime;
											remotePlayer.SendFullTicks = sendFullTicks;
										}
									}
								}
								else
								{
									m_tickTime = sendTime;
								}
							}
						}

					}
				}
				catch{}

				try
				{
					// Pumping raises GamerJoined, GamerLeft, HostChanged and SessionEnded. A
					// handler can close the session, so Session is checked again below and in the
					// receive loop.
					Session.Update();
				}
				catch{}

				if(null != Session)
				{
						
					World world = Game.World;

					LocalNetworkGamer localGamer = Session.LocalGamers[0];
				
					if(null != localGamer)	// At home
					{
						while(localGamer.IsDataAvailable && null != Session)
						{
							NetworkGamer sender;

							// Each ReceiveData consumes one packet. Empty packets, packets from
							// local gamers, and packets arriving while no remote gamer is present
							// are discarded unread.
							int bytesReceived = localGamer.ReceiveData(PacketReader, out sender);
							
							// Read incoming data (If I'm in a session)
							if(Session.RemoteGamers.Count > 0 && bytesReceived > 0 && !sender.IsLocal)
							{							
								UpdateType type = (UpdateType)PacketReader.ReadByte();

								PlayerInstance remote = null;
							
								// Types 11–16, below INSTANCEPOINT, are per-player records and
								// need the sender's instance. For an unknown sender, continue
								// skips to the next packet.
								if(type < UpdateType.INSTANCEPOINT)
									remote = world.GetPlayerInstance(sender.Id);

								switch(type)
								{
								case UpdateType.PlayerTransform:
									if(null == remote) continue;
									remote.ReadPlayerTransform(PacketReader);
									break;
								case UpdateType.PlayerTransformMedium:
									if(null == remote) continue;
									remote.ReadPlayerTransformMedium(PacketReader);
									break;
								case UpdateType.PlayerTransformShort:
									if(null == remote) continue;
									remote.ReadPlayerTransformShort(PacketReader);
									break;
								case UpdateType.PlayerState:
									if(null == remote) continue;
									remote.ReadSync(PacketReader,Game);
									break;
								case UpdateType.PlayerEvent:
									if(null == remote) continue;
									remote.ReadEvents(PacketReader);
									break;
								case UpdateType.ShipDetails:
									if(null == remote) continue;
									remote.Ship.ImportSail(PacketReader);
									break;
								case UpdateType.TownState:
									// Only the host may change towns.
									if(!sender.IsHost) continue;
									ProjectB.Town.Import(PacketReader,world.Towns);
									break;
								case UpdateType.TownEvent:
									if(!sender.IsHost) continue;
									ProjectB.Town.EventLootIn(PacketReader,world.Towns,world);
									break;
								case UpdateType.SpellEvents:
									world.SpellEvents.ReadEvents(PacketReader);
									break;
								case UpdateType.Chat:
									Game.Scenarios.Chat.PushEvent(PacketReader);
									break;
								case UpdateType.SpellLog:
									Game.Scenarios.SpellLog.Import(PacketReader);
									break;
								case UpdateType.Effects:
									Game.World.EffectsNetHandler.ReadEvents(PacketReader);
									break;
								case UpdateType.RequestSyncTime:
									{
										// Any peer may ask, but only a host acts on the flag in
										// the send path.
										SendTimeSync = true;
									}
									break;
								case UpdateType.SyncTime:
									{
										// Only the host's clock is taken as shared time.
										if(!sender.IsHost) continue;
										long syncTime = PacketReader.ReadInt64();
										Game.SetSync(syncTime);
									}
									break;
								}
							}
						}
					}
				}
			}
		}

		public bool GetSessions()
		{
			// Searching requires no open session, the full interval since the last try, no search
			// in flight, and a passing CheckSessionPriviledgeOrSignIn.
			if(null == Session && m_timeSinceJoinTry >= TimeBetweenJoinTries && null == m_sessionSearching && Game.CheckSessionPriviledgeOrSignIn())
			{
				try
				{
					if(null != m_sessions)
					{
						// The previous results are disposed before a new search replaces them. The
						// new results arrive later through Update.
						m_sessions.Dispose();
						m_sessions = null;
					}

					// Searches PlayerMatch sessions for one local gamer. Resetting the timer holds
					// off the next search for 60 s.
					m_sessionSearching = NetworkSession.BeginFind(NetworkType,1,null,null,null);
					m_timeSinceJoinTry = 0;
				}
				catch
				{
				}
			}
			return false;
		}
		public void ClearSessions()
		{
			m_sessions = null;
		}

		public bool JoinSession(int index)
		{
			if(null == Session && Game.CheckSessionPriviledgeOrSignIn() && null != m_sessions)
			{
				try
				{
					if(m_sessions.Count > index)
					{
						// The host's seed from slot 0 is applied, and the world generated, before
						// joining so this world matches the host's. Without the property, the
						// current seed is kept.
						int? seed = m_sessions[index].SessionProperties[(int)SessionProperty.MapRating];
						if(null != seed)
						{
							Game.World.WorldSeed = m_sessions[index].SessionProperties[(int)SessionProperty.MapRating].Value;
						}

						// Locks for a bit
						Game.World.GenerateWorldAndMap(Game);
							
						m_sessionJoin = NetworkSession.BeginJoin(m_sessions[index],null,null);
						
						// The chosen entry has already gone to BeginJoin, so the listing is
						// dropped. Update completes the join.
						ClearSessions();

						return true;
					}
				}
				catch
				{
				}
			}
			return false;
		}
						
		/// <summary>
		/// True only when the host's invite screen was shown with room for more remote gamers.
		/// </summary>
		public bool Invite()
		{
			bool result = false;
			if(null != Session && LocalIsHost)
			{
				try
				{
					if(Session.RemoteGamers.Count < MaxGamers)
					{
						Game.ShowInvite();
						result = true;	
					}
				}
				catch
				{
				}
			}
			return result;
		}

		/// <summary>
		/// Indexes into NetworkSessionProperties. In both HostSession and JoinSession, the
		/// MapRating slot carries the world seed.
		/// </summary>
		enum SessionProperty
		{
			MapRating = 0,
		}
		public bool HostSession()
		{
			bool result = false;
			if(null == Session && Game.CheckSessionPriviledgeOrSignIn())
			{
				try
				{
					NetworkSessionProperties properties = new NetworkSessionProperties();
					properties[(int)SessionProperty.MapRating] = Game.World.WorldSeed;

					// One local gamer, up to MaxGamers, and no private slots. The seed in
					// properties lets joiners rebuild the same world.
					Session = NetworkSession.Create(NetworkType,1,MaxGamers,0,properties);
					SetupSessionEvents(this);
		
					if(null != Session)
					{
						// Host migration keeps the session running when the host leaves, raising
						// HostChanged. Join-in-progress lets players enter after StartGame.
						Session.AllowHostMigration = true;
						Session.AllowJoinInProgress = true;
						
						Session.StartGame();

						result = true;
					}
				}
				catch
				{
				}
			}
			return result;		
		}
		/// <summary>
		/// Hooks the four session events that keep the world in step. It is called once for each
		/// new session object.
		/// </summary>
		private static void SetupSessionEvents(NetworkHandler handler)
		{
			NetworkSession session = handler.Session;
			if(null != session)
			{
				session.SessionEnded += handler.SessionEndedEvent;
				session.GamerJoined += handler.GamerJoinedEvent;
				session.GamerLeft += handler.GamerLeftEvent;
				session.HostChanged += handler.HostChangedEvent;
			}
		}
		/// <summary>
		/// A host change before the world is generated closes the session. Otherwise it requests a
		/// time sync and a full state resend so peers converge on the new host.
		/// </summary>
		private void HostChangedEvent(object sender, HostChangedEventArgs e)
		{
			if(false == Game.World.Generated)
			{
				CloseSession();
			}

			SendTimeSync = true;

			for(int p = 0; p < Game.World.AllLocalInstances.Count; ++p)
			{
				Game.World.AllLocalInstances[p].FullSyncNeeded = true;
			}
		}
		private void InviteAcceptedEvent(object sender, Microsoft.Xna.Framework.GamerServices.InviteAcceptedEventArgs e)
		{
			// Accepting an invite to the current session only requests a time sync. For another
			// session, the current one is closed and the invited one joined synchronously, and any
			// failure message is kept in ErrorMessage.
			if(false == e.IsCurrentSession)
			{
				if(null != Session)
				{
					CloseSession();
				}
				try
				{
					Session = NetworkSession.JoinInvited(1);
					SendTimeSync = true;
						
					SetupSessionEvents(this);
				}
				catch(System.Exception exception)
				{
					ErrorMessage = exception.Message;
				}
			}
			else
			{
				SendTimeSync = true;
			}
		}
		public Microsoft.Xna.Framework.GamerServices.SignedInGamer CurrentGamer
		{
			get
			{
				if(null != Session && Session.LocalGamers.Count > 0)
				{
					return Session.LocalGamers[0].SignedInGamer;
				}
				return null;
			}
		}

		/// <summary>
		/// Sends a reliable request. Receivers set SendTimeSync, and only a host answers it.
		/// </summary>
		private void AskForSync(LocalNetworkGamer localGamer) 
		{
			try
			{
				if(null != Session && Session.RemoteGamers.Count > 0)
				{
					PacketWriter.Write((byte)UpdateType.RequestSyncTime);
					localGamer.SendData(PacketWriter,SendDataOptions.Reliable);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Written as the first byte of every packet, so values must match on all peers. Values
		/// below INSTANCEPOINT mark per-player records.
		/// </summary>
		public enum UpdateType
		{
			PlayerTransform = 11,
			PlayerTransformMedium = 12,
			PlayerTransformShort = 13,
			PlayerState = 14,
			PlayerEvent = 15,
			ShipDetails = 16,
			INSTANCEPOINT = 17,
			TownState = 18,
			TownEvent = 19,
			SpellEvents = 20,
			Chat = 21,
			SpellLog = 22,
			Effects = 23,
			RequestSyncTime = 24,
			SyncTime = 25,
			TestPacket = 26,
		};				

		/// <summary>
		/// Loot drops only while remote gamers remain. The player is removed, everyone is
		/// re-synced, and the picture cached under the gamertag in GamerJoinedEvent is unloaded.
		/// </summary>
		private void GamerLeftEvent(object sender, GamerLeftEventArgs e)
		{
			try
			{
			int leftId = e.Gamer.Id;
			
			if(ConnectedWithPlayers)
			{
				Game.World.DropLoot(Game, leftId);
			}
			Game.World.RemovePlayer(Game.World,leftId);

			SendTimeSync = true;

			for(int p = 0; p < Game.World.AllLocalInstances.Count; ++p)
			{
				Game.World.AllLocalInstances[p].FullSyncNeeded = true;
			}

			// Unload player texture

			Handle<Texture2D> texHandle = new Handle<Texture2D>(e.Gamer.Gamertag);
			if(Game.Textures.IsLoaded(texHandle))
			{
				Game.Textures.Unload(texHandle);
			}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Any join invalidates search results and requests a time sync. A remote gamer gets a
		/// world player and its profile picture cached under its gamertag, and a host gamer's id
		/// becomes the bot id. The local gamer's own join records its tag and id and sets whether
		/// bots run locally.
		/// </summary>
		private void GamerJoinedEvent(object sender, GamerJoinedEventArgs e)
		{
			SendTimeSync = true;
			m_sessions = null;

			byte id = e.Gamer.Id;

			if(false == e.Gamer.IsLocal)
			{
				if(false == Game.World.PlayerExists(id))
				{
					PlayerInstance player;
					Game.World.CreatePlayer(Game, e.Gamer.Gamertag, id, out player);

					try 
					{
						GamerProfile profile = e.Gamer.GetProfile();
						// A failed picture load is swallowed, so the player stays without a
						// texture.
						Texture2D image = Texture2D.FromStream(Game.GraphicsDevice,profile.GetGamerPicture());

						Handle<Texture2D> tex_handle = new Handle<Texture2D>(e.Gamer.Gamertag);
						if(false == Game.Textures.IsLoaded(tex_handle))
						{
							Game.Textures.Add(e.Gamer.Gamertag, image);
						}
					}
					catch
					{}
				}

				if(e.Gamer.IsHost)
				{
					Game.World.SetBotNetID(id);
				}
			}
			else
			{
				if(e.Gamer.IsHost)
				{
					Game.World.Player.GamerTag = e.Gamer.Gamertag;
					Game.World.Player.NetworkID = id;
					Game.World.SetBotNetID(id);
					m_timeSinceJoin = 0;
					Game.World.SetBotsLocal(true);
				}
				else
				{
					Game.World.Player.GamerTag = e.Gamer.Gamertag;
					Game.World.Player.NetworkID = id;
					m_timeSinceJoin = 0;
					Game.World.SetBotsLocal(false);
				}
			}

			// Every join triggers a full resend of all local players' state.
			for(int p = 0; p < Game.World.AllLocalInstances.Count; ++p)
			{
				Game.World.AllLocalInstances[p].FullSyncNeeded = true;
			}
		}

		/// <summary>
		/// Keeps the end reason for display, then tears the session down.
		/// </summary>
		private void SessionEndedEvent(object sender, NetworkSessionEndedEventArgs e)
		{
			ErrorMessage = e.EndReason.ToString();
			CloseSession();
		}

		/// <summary>
		/// Players are removed even when no session is open. The result is true only when a session
		/// object was released. Disposal is skipped if the session has already disposed itself.
		/// </summary>
		public bool CloseSession()
		{
			bool result = false;
			try
			{
				Game.World.RemoveAllPlayers(Game.World);

				if(null != Session)
				{
					if(false == Session.IsDisposed)
					{
						Session.Dispose();
					}
					Session = null;
			
					result = true;
				}

				m_kickedPlayers.Clear();

				SendTimeSync = true;
			}
			catch(System.Exception)
			{
			}

			return result;
		}

		private void ClearSession()
		{
		}
	}
}
