/*
 * Keeps tagged GlobalIDs first in, first out, with no duplicates, 15 by default. Each tag ages by
 * the frame time, and the oldest one is dropped once it has been held for TimeToClear seconds.
 */
using System;
using System.Linq;


namespace ProjectB
{
    public class Tagger
    {
        static readonly float TimeToClear = 180.0f; // 3 minutes
        struct Tag
        {
            public GlobalID ID;
            public float TimeSinceClear;
            public Tag(GlobalID id) 
            {
                ID = id;
                TimeSinceClear = 0.0f;
            }
        }

        private Deque<Tag> m_tags;

        public int Count { get { return m_tags.Count; } }

        public Tagger()
            : this(15)
        {
        }

        public Tagger(int tagCount)
        {
            m_tags = new Deque<Tag>(tagCount);
        }

        /// <summary>
        /// Scans all held tags and compares their packed IDs.
        /// </summary>
        public bool IsTagged(GlobalID id) 
        {
            for (int i = this.Count, j = 0; j < i; j++) 
            {
                if (id.ID == m_tags[j].ID.ID)
                    return true;
            }
            return false;
        }

        public bool Add(GlobalID id) 
        {
            // Returns false and leaves the list unchanged when the ID is already tagged.
            if (IsTagged(id))
                return false;

            m_tags.PushBack(new Tag(id));
            return true;
        }

        public GlobalID GetTag(int i) 
        { 
            return m_tags[i].ID; 
        }

        /// <summary>
        /// Every tag ages, but at most one is removed per call, and only from the front, which
        /// holds the oldest tag; e.g. a tag added at time 0 goes on the first update at or after
        /// 180 s.
        /// </summary>
        public void Update(RunTime runTime) 
        {
            for (int i = 0; i < m_tags.Count; i++) 
            {
                Tag tag = m_tags[i];
                tag.TimeSinceClear += runTime.FrameTime;
                m_tags[i] = tag;
            }

            if ((m_tags.Count > 0) && (m_tags[0].TimeSinceClear >= TimeToClear))
                m_tags.PopFront();
        }
    }
}
