using System;

namespace MelnoDex
{
    /// <summary>
    /// Defines methods for a positioning tool with five axis.
    /// </summary>
    public abstract class Positioner : Device
    {
        /// <summary>
        /// This will fire after the target position has been changed.
        /// </summary>
        public event EventHandler TargetPosChanged;
    /// <summary>
    /// Derived classes call this after the target changes. With no handlers the event is null,
    /// hence the check.
    /// </summary>
    protected virtual void OnTargetPosChanged() {
      if (TargetPosChanged != null) {
        TargetPosChanged(this, EventArgs.Empty);
      }
    }
    /// <summary>
    /// Gets or sets the target position.
    /// </summary>
    public abstract PositionOrientation TargetPos
        {
            // The target is the whole six-value struct, so setting it replaces every axis value at
            // once. It should lie between MinPos and MaxPos.
            get;
            set;
        }
        
        /// <summary>
        /// Gets the device position.
        /// </summary>
        public abstract PositionOrientation ActualPos
        {
            get;
        }
        
        /// <summary>
        /// Gets a value that indicates the positioning status.
        /// </summary>
        public abstract bool TargetPosReached
        {
            // Use this together with StopMovement to tell whether a movement is still running.
            get;
        }
        
        /// <summary>
        /// Stops a running movement.
        /// </summary>
        public abstract void StopMovement();
        
        /// <summary>
        /// Gets a value that indicates if the X-axis is moveable.
        /// </summary>
        public virtual bool CanMoveX
        {
            get
            {
                // Every CanMove property defaults to false, so a derived class must override the
                // property for each axis it drives.
                return false;
            }
        }
        
        /// <summary>
        /// Gets a value that indicates if the Y-axis is moveable.
        /// </summary>
        public virtual bool CanMoveY
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets a value that indicates if the Z-axis is moveable.
        /// </summary>
        public virtual bool CanMoveZ
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets a value that indicates if the Alpha-axis is moveable.
        /// </summary>
        public virtual bool CanMoveAlpha
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets a value that indicates if the Beta-axis is moveable.
        /// </summary>
        public virtual bool CanMoveBeta
        {
            get
            {
                return false;
            }
        }
        
        /// <summary>
        /// Gets a value that indicates if the Gamma-axis is moveable.
        /// </summary>
        public virtual bool CanMoveGamma
        {
            get
            {
                return false;
            }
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

        /// <summary>
        /// Gets a value that indicates the minimum possible target position for the device.
        /// </summary>
        public abstract PositionOrientation MinPos { get; }
        /// <summary>
        /// Gets a value that indicates the maximum possible target position for the device.
        /// </summary>
        public abstract PositionOrientation MaxPos { get; }
    }
}
