/*
 * Picks a storage device for a player, then saves and loads one profile file in a named storage
 * container. RequestSelector starts the asynchronous device picker, and Update must be called each
 * frame to collect its result into the current device. DeviceOK gates every later file operation.
 * SaveProfile and LoadProfile open the container synchronously through GetDeviceContainer, write
 * or read a fixed binary layout via WriteProfileStream and ReadProfileStream, and dispose the
 * container before returning. The Event variants do the same work and then release a caller's
 * lock.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using ProjectBFramework;

namespace ProjectB
{
	public class SaveFileManager
	{
		// handle file ops
		private EventPool m_events;
		
		// Profile access
		private IAsyncResult m_selectorResult;
		private bool m_processing;
		private PlayerIndex m_currentPlayerIndex;
		private StorageDevice m_currentDevice;
		
		// Save Slot Data
		public SlotFile[] SlotData;
		public const int MaxSaveSlots = 100;
		public const int AutoSaveSlotCount = 4;
		/// <summary>
		/// With 100 slots and 4 autosave slots, autosaves start at index 96 and use indices 96 to
		/// 99.
		/// </summary>
		public const int AutoSaveSlotStart = MaxSaveSlots - AutoSaveSlotCount;
		
		// Profile data
		private static readonly string ProfileName = "OH_Profile";
		private const int SPECIALTESTNUMBER = 7734;
		private const int ProfileVersion = 0;
		
		public struct SlotFile
		{
			public bool Valid;
			public int SlotNumber;
			public bool Free;
			public string Name;
			public DateTime SaveDate;
		}
		
		public SaveFileManager()
		{
			m_events = new EventPool();
			m_selectorResult = null;
			m_processing = false;
			m_currentPlayerIndex = PlayerIndex.One;
			
			SlotData = new SlotFile[MaxSaveSlots];
			for(int i=0; i < MaxSaveSlots; ++i)
			{
				SlotData[i] = new SlotFile();
			}
		}

		public bool Active()
		{
			// True while a picker request is outstanding, including after the picker has completed
			// but before Update has consumed the result.
			return (m_selectorResult != null) || (m_processing);
		}

		// Asks for the storage device, if we don't have one
		public bool RequestSelector(GameManager game, PlayerIndex index)
		{
			// Refuses while the system guide is shown or an earlier picker request is still
			// pending, because only one request can be tracked in m_selectorResult.
			if (game.GuideIsVisible || (m_selectorResult != null))
				return false;

			// A connected device already chosen for the same player needs no new picker. Asking
			// for a different player drops the current device.
			if (DeviceOK && (m_currentPlayerIndex == index))
				return false;
				
			m_currentPlayerIndex = index;
			m_currentDevice = null;

			try
			{
				// Sign-in must succeed before the picker is shown. Any exception while starting
				// the picker leaves no pending request, so the method returns false.
				if (!game.SignedInOrSignIn())
					return false;

				m_selectorResult = StorageDevice.BeginShowSelector(index,null,null);
			}
			catch
			{
				m_selectorResult = null;
			}

			return (m_selectorResult != null);
		}

		///////////// Storage Device
		public bool DeviceOK
		{
			get { return ((m_currentDevice != null) && m_currentDevice.IsConnected); }
		}
		
		public StorageContainer GetDeviceContainer(string containerName)
		{
			if (!DeviceOK)
				return null;

			StorageContainer container = null;
			IAsyncResult result = null;

			try
			{
				// Opening is started asynchronously and then waited on, so this call blocks the
				// calling thread until the container is open.
				result = m_currentDevice.BeginOpenContainer(containerName,null,null);
				if (result != null)
				{
					result.AsyncWaitHandle.WaitOne();
					container = m_currentDevice.EndOpenContainer(result);
				}
				if(container!=null)
				{
					result.AsyncWaitHandle.Close();
				}
			}
			catch
			{
				if (container != null)
					container.Dispose();
				return null;
			}

			return container;
	    }
		
		// frame update
		public void Update()
		{
			// Polls the pending picker. Only a connected device is kept, and keeping it clears the
			// request; an exception drops both the device and the request.
			if ((m_selectorResult != null) && m_selectorResult.IsCompleted)
			{
				try
				{
					StorageDevice possibleDevice = StorageDevice.EndShowSelector(m_selectorResult);
					if ((possibleDevice != null) && (possibleDevice.IsConnected))
					{
						m_currentDevice = possibleDevice;
						m_selectorResult = null;
					}
				}
				catch
				{
					m_currentDevice = null;
					m_selectorResult = null;
				}
			}
		}

///// PROFILE RELATED FUNCTIONS ////////////

		public bool SaveProfileEvent(LightSpinLock lightLock, GameSettings settings, ProfileData profile)
		{
			// The lock is released only after the save finishes, so a thread waiting on it sees
			// the completed result.
			bool retVal = SaveProfile(settings, profile);
			lightLock.ReleaseHoldAndReset();
			return retVal;
		}

		public bool SaveProfile(GameSettings settings, ProfileData profile)
		{
			if (!DeviceOK)
				return false;
			
			// open container
			StorageContainer container = GetDeviceContainer(ProfileName);
			
			// safety - open the file for writing
			if (container != null)
			{
				try
				{
					// sector persistent state
					string profileFilename = "profile.sav";
					
					// Any existing file is deleted before the new one is created, and the catch
					// below also removes a partly written file, so a failed write leaves no
					// profile file rather than the old one.
					try
					{
						// try to clean out any older data
						if (container.FileExists(profileFilename))
							container.DeleteFile(profileFilename);
							
						// try to open the new data
						Stream stream = container.CreateFile(profileFilename);

						// try to write the new data
						if (stream != null)
						{
							BinaryWriter bw = new BinaryWriter(stream);
							WriteProfileStream(bw, settings, profile);
							stream.Close();
						}
					}
					catch
					{
						//whatever we do, try to delete this main chunk
						try
						{
							if (container.FileExists(profileFilename))
								container.DeleteFile(profileFilename);
						}
						catch
						{
						}
					}

					// always try to dispose
					container.Dispose();

					// True reports that the container was opened and disposed; a write failure
					// inside is absorbed by the inner catch.
					return true;
				}
				catch
				{
					try
					{
						if (container != null)
							container.Dispose();
					}
					catch
					{
					}

					return false;
				}
			}

			return false;
		}

		public bool LoadProfileEvent(LightSpinLock lightLock, GameSettings settings, ProfileData profile)
		{
			bool retVal = LoadProfile(settings, profile);
			lightLock.ReleaseHoldAndReset();
			return retVal;
		}

		public bool LoadProfile(GameSettings settings, ProfileData profile)
		{
			// open container
			StorageContainer container = GetDeviceContainer(ProfileName);

			// if we have a container
			if (container != null)
			{
				// check for file
				string profileFilename = "profile.sav";
				if (!container.FileExists(profileFilename))
				{
					container.Dispose();
					return false;
				}

				Stream stream = container.OpenFile(profileFilename, FileMode.Open);
				bool retVal = false;
				if (stream != null)
				{
					BinaryReader br = new BinaryReader(stream);
					// The result is whatever ReadProfileStream reports, and the container is
					// disposed once reading returns.
					retVal = ReadProfileStream(br, settings, profile);
					stream.Close();
				}
				container.Dispose();
					
				return retVal;
			}
			
			return false;
		}

		public static void WriteProfileStream(BinaryWriter bw, GameSettings settings, ProfileData profile)
		{
			try
			{
				// base data
				bw.Write(33);
				// Layout: a count of 33, a zero, 33 zero ints, the marker number, the settings
				// data, the profile data, then four trailing zero ints. The header before the
				// settings is 4+4+33×4+4 = 144 bytes.
				bw.Write(0);

				for(int i = 0; i < 33; ++i)
					bw.Write(0);

				bw.Write(SPECIALTESTNUMBER);
				settings.Export(bw);
				profile.Export(bw);
				bw.Write(0);
				bw.Write(0);
				bw.Write(0);
				bw.Write(0);
			}
			catch
			{
			}
		}

		public static bool ReadProfileStream(BinaryReader br, GameSettings settings, ProfileData profile)
		{
			if (br != null)
			{
				try
				{
					// base data
					int settingsSize = br.ReadInt32();
					br.ReadInt32(); // inner pack
					for (int i = 0; i < settingsSize; ++i)
						br.ReadInt32();

					br.ReadInt32();
					settings.Import(br);
					profile.Import(br);

					// Any exception while reading, including a short stream, yields false, though
					// settings and profile may already hold partly imported data.
					return true;
				}
				catch
				{
				}
			}
			
			return false;
		}
	}
}
