/*
 * Queues spell events for the local game and for network sending, and packs them into a compact
 * wire format. CastSpell puts a locally cast event in both the incoming deque, which also receives
 * remote events, and the outgoing deque. WriteEvents sends the outgoing queue as a count byte plus
 * packed events and then empties it; ReadEvents on the receiving side appends each unpacked event
 * to the incoming deque. SpellEvent converts through its nested PackedEvent in both directions,
 * and Spell holds the constant data a SpellEvent can be built from.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ProjectB
{
	public class SpellEventHandler
	{
		private Deque<SpellEvent> m_eventsOut;
		public Deque<SpellEvent> EventsInDeque;
		
		public SpellEventHandler(int allocateCount)
		{
			m_eventsOut = new Deque<SpellEvent>(allocateCount);
			EventsInDeque = new Deque<SpellEvent>(allocateCount);
		}

		public void CastSpell(SpellEvent spell)
		{
			EventsInDeque.PushBack(spell);
			m_eventsOut.PushBack(spell);
		}
		
		public bool SpellsOutReady
		{
			get{ return (m_eventsOut.Count > 0); }
		}

		public void ReadEvents(PacketReader pr)
		{
			try
			{
				// The count is a single byte, matching WriteEvents. If reading fails partway, the
				// events already read stay in EventsInDeque.
				byte count = pr.ReadByte();
				for (int i = 0; i < count; i++)
				{
					SpellEvent param = new SpellEvent(pr);

					EventsInDeque.PushBack(param);
				}
			}
			catch
			{
			}
		}

		public void WriteEvents(PacketWriter pw)
		{
			try
			{
				int count = m_eventsOut.Count;
				// The count goes out as one byte to match ReadByte in ReadEvents. The queue is
				// cleared only after every event has been written.
				pw.Write((byte)count);
				for (int i = 0; i < count; i++)
				{
					m_eventsOut[i].Export(pw);
				}
				m_eventsOut.Clear();
			}catch
			{}
		}
	}

	public struct SpellEvent
	{
		public GlobalID CastingID;
		public GlobalID TargetID;
        public SpellType m_type;
		public int Repeat;
		public float Period;
		public float Intensity;
		public float TimeToProc;
		
        public SpellType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }
        
        public static SpellEvent Spell(SpellType type, GlobalID caster, GlobalID target, float timeToFirst, float period, int repeat, float intensity)
		{
			SpellEvent retval = new SpellEvent();
			retval.CastingID = caster;
			retval.TargetID = target;
			retval.Type = type;
			retval.Repeat = repeat;
			retval.Period = period;
			retval.TimeToProc = timeToFirst;
			retval.Intensity = intensity;
			return retval;
		}
		
		/// <summary>
		/// Type, repeat, period and first delay come from the spell's constant data; only intensity
		/// comes from the caller.
		/// </summary>
		public static SpellEvent Spell(Spell spell, GlobalID caster, GlobalID target, float intensity)
		{
			SpellEvent retval = new SpellEvent();
			retval.CastingID = caster;
			retval.TargetID = target;
			retval.Type = spell.SpellType;
			retval.Repeat = spell.Repeat;
			retval.Period = spell.Period;
			retval.TimeToProc = spell.TimeToProc;
			retval.Intensity = intensity;
			return retval;
		}

		public SpellEvent(PacketReader pr)
		{
			// Reads the packed form and expands it. TimeToProc is not sent, so received events
			// always have it at 0.
			this = new PackedEvent(pr).ToSpell();
		}
		
		public void Export(PacketWriter pw)
		{
			new PackedEvent(this).WriteEvents(pw);
		}
		
		/// <summary>
		/// Wire form of a SpellEvent: two 32-bit IDs, one byte each for type and repeat, and two
		/// 16-bit half floats, 14 bytes per event. Floats lose precision in the half conversion,
		/// and Type and Repeat keep only their low byte, so a Repeat of 300 arrives as 44.
		/// </summary>
		public struct PackedEvent
		{
			public HalfSingle Period;
			public HalfSingle Intensity;
			public Int32 CastingID;
			public Int32 TargetID;
			public Byte Type;
			public Byte Repeat;
			
			public PackedEvent(SpellEvent spell)
			{
				CastingID = spell.CastingID.ID;
				TargetID = spell.TargetID.ID;
				Type = (Byte)spell.Type;
				Repeat = (Byte)spell.Repeat;
				Period = new HalfSingle(spell.Period);
				Intensity = new HalfSingle(spell.Intensity);
			}
			
			public SpellEvent ToSpell()
			{
				SpellEvent retval = new SpellEvent();
				retval.CastingID = new GlobalID(CastingID);
				retval.TargetID = new GlobalID(TargetID);
				retval.Type = (SpellType)Type;
				retval.Repeat = Repeat;
				retval.Period = Period.ToSingle();
				retval.TimeToProc = 0.0f;
				retval.Intensity = Intensity.ToSingle();
				return retval;
			}

			public void WriteEvents(PacketWriter pw)
			{
				try
				{
					// Field order here must match the reading constructor below: both IDs, type,
					// repeat, then the raw 16-bit patterns of Period and Intensity.
					pw.Write(CastingID);
					pw.Write(TargetID);
					pw.Write(Type);
					pw.Write(Repeat);
					pw.Write(Period.PackedValue);
					pw.Write(Intensity.PackedValue);
				}
				catch
				{
				}
			}

			public PackedEvent(PacketReader pr)
			{
				try
				{
					CastingID = pr.ReadInt32();
					TargetID = pr.ReadInt32();
					Type = pr.ReadByte();
					Repeat = pr.ReadByte();
					Period = new HalfSingle();
					Period.PackedValue = pr.ReadUInt16();
					Intensity = new HalfSingle();
					Intensity.PackedValue = pr.ReadUInt16();
				}
				catch	// add as bad param
				{
					Period = new HalfSingle(0.0f);
					Intensity = new HalfSingle(0.0f);
					CastingID = 0;
					TargetID = 0;
					Type = 0;
					Repeat = 0;
				}
			}
		}
	}
	
	// Holds constant data and shared function calls
	public struct Spell
	{
		public SpellType SpellType;
		public string SpellName;
		public string SpellDescription;
		public Handle<Texture2D> Icon;
		public float CoolDown;
		public float Range;
		public TargetableGroup Targets;
		public string FlavorReport;
		public int Level;
		public Handle<string> SoundHandle;
		public int Repeat;
		public float Period;
		public float TimeToProc;
		public float NoteOffset;
		
		public Spell(SpellType type, string name, string description, Handle<string> sound, Handle<Texture2D> icon, float coolDown, float range, TargetableGroup targets, string report, float noteOffset, int level, float timeToProc, float period, int repeat)
		{
			SpellType = type;
			SpellName = name;
			SpellDescription = description;
			Icon = icon;
			CoolDown = coolDown;
			Range = range;
			Targets = targets;
			FlavorReport = report;
			Level = level;
			NoteOffset = noteOffset;
			SoundHandle = sound;
			Repeat = repeat;
			Period = period;
			TimeToProc = timeToProc;
		}
	}
}
