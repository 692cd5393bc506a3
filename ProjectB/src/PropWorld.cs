/*
 * Holds up to 1500 prop entities for a game in one list. Each prop is parented to the world's
 * shared Spatial as it is added. A second list of the same capacity is exposed through
 * TempPropList for callers to fill.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using ProjectBFramework;
#endregion

namespace ProjectB
{
	public class PropWorld
	{
		public const int MaxCapacity = 1500;
		private List<PropEntity> m_propEntityList;
		
		private List<PropEntity> m_tempEnts;
		public List<PropEntity> TempPropList { get { return m_tempEnts; } }
		
		public GameManager Game { get; set; }
		public Spatial Spatial = new Spatial();

		public PropWorld(GameManager game)
		{
			Game = game;
			m_propEntityList = new List<PropEntity>(MaxCapacity);
			m_tempEnts = new List<PropEntity>(MaxCapacity);
		}
		
		/// <summary>
		/// Only the main list is emptied; TempPropList keeps its contents.
		/// </summary>
		public void Clear()
		{
			m_propEntityList.Clear();
		}

		public List<PropEntity> PropEntities
		{
			get { return m_propEntityList; }
		}

		/// <summary>
		/// The prop is attached to this world's Spatial before it is stored. At 1500 props the prop
		/// is neither parented nor stored and false is returned, so callers must check the result.
		/// </summary>
		public bool Add(PropEntity propEntity)
		{
			if (m_propEntityList.Count < MaxCapacity)
			{
				propEntity.Spatial.Parent = Spatial;
				m_propEntityList.Add(propEntity);
				return true;
			}
			
			return false;
		}
		
		public int Count
		{
			get { return m_propEntityList.Count; }
		}
	}
}
