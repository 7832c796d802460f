// Stand-in for Unity's Netcode for GameObjects (namespace Unity.Netcode), which is not on these
// machines: only what src/ calls, plus the network's own part, copying the owner's network variables
// into another copy of the same object. An RPC here is a plain call on the copy it is called on.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableWritePermission
    {
        Server,
        Owner
    }

    /// <summary>
    /// A value that the network copies from the owner's copy of an object to the others.
    /// </summary>
    public class NetworkVariable<T>
    {
        private T _value;

        /// <summary>
        /// Called with the previous and the new value when Value changes.
        /// </summary>
        public Action<T, T> OnValueChanged;

        public NetworkVariable(T value = default, NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Set by whoever spawns this copy.
        /// </summary>
        public bool IsOwner { get; set; }

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        /// <summary>
        /// The network's part: copies each network variable of this copy into the same one of
        /// another copy of the object, through Value, so that the copy's OnValueChanged fires.
        /// </summary>
        public void CopyNetworkVariablesTo(NetworkBehaviour copy)
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(NetworkVariable<>))
                {
                    PropertyInfo value = field.FieldType.GetProperty("Value");
                    value.SetValue(field.GetValue(copy), value.GetValue(field.GetValue(this)));
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute
    {
    }
}
