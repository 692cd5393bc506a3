using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Makes PropEntities from prop handles.
    /// </summary>
    public class PropFactory
    {
        private PropManager m_props;
        private ModelManager m_models;

        public PropFactory(PropManager props, ModelManager models)
        {
            m_props = props;
            m_models = models;
        }

        public PropEntity Create(Handle<Prop> handle)
        {
            PropEntity entity = new PropEntity();
            Swap(entity, handle);
            return entity;
        }

        /// <summary>Points an entity at another prop, keeping its Spatial, Tint and Visible.</summary>
        public void Swap(PropEntity entity, Handle<Prop> handle)
        {
            // PropManager.Get falls back to prp_def for an unknown handle.
            entity.Prop = m_props.Get(handle);
            // A null prop takes the bound of the empty model handle. The bound is read again on
            // each swap, so the new model's size applies.
            entity.Bound = m_models.GetBound(entity.Prop == null ? new Handle<Model>() : entity.Prop.Model);
        }
    }
}
