using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines methods for a positioning tool with one axis (such as a filter wheel).
    /// </summary>
    public abstract class PositionMotor : Device
    {
        /// <summary>
        /// Gets the lowest possible target position.
        /// </summary>
        public float MinPos => minPos;
        /// <summary>
        /// Gets the highest possible target position.
        /// </summary>
        public float MaxPos => maxPos;

        /// <summary>
        /// This will fire after the target position has been changed.
        /// </summary>
        public event EventHandler TargetPosChanged;
    /// <summary>
    /// Derived classes call this after changing the target. An event with no handlers is null,
    /// which is why the check is needed.
    /// </summary>
    protected virtual void OnTargetPosChanged() {
      if (TargetPosChanged != null) {
        TargetPosChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Gets or sets the target position.
    /// </summary>
    public abstract float TargetPos
        {
            // The target lies within MinPos..MaxPos. Both are 0 until a derived class sets minPos
            // and maxPos.
            get;
            set;
        }
        
        /// <summary>
        /// Gets the actual position.
        /// </summary>
        public abstract float ActualPos
        {
            get;
        }
        
        /// <summary>
        /// Gets or sets the movement speed.
        /// </summary>
        public abstract float Speed
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets a value that indicates weather the target position has been reached or not.
        /// </summary>
        public abstract bool TargetPosReached
        {
            get;
        }
        
        /// <summary>
        /// Gets or sets active position control.
        /// This value stays true independently of the voltage status (off/on/current limited).
        /// </summary>
        public virtual bool ActiveControl
        {
            // The getter always returns true and the setter ignores its value. A device that can
            // switch control off must override both accessors.
            get
            {
                // the default implementation assumes, that we never can switch off position control
                return true;
            }
            set
            {}
        }

        #region Member fields
        /// <summary>
        /// Stores the lowest possible target position.
        /// </summary>
        protected float minPos;

        /// <summary>
        /// Stores the highest possible target position.
        /// </summary>
        protected float maxPos;
        #endregion
    }
}
