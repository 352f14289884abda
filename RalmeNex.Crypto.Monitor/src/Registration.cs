/*
 * Identifies a registration by context and state and serves as the key for the active
 * registrations dictionary. Equality compares the context ignoring case and the state exactly, so
 * "Node1"/Active equals "node1"/Active but not "node1"/Pending.
 */
using RalmeNex.Crypto;
using RalmeNex.Rpc;
using System;

namespace RalmeNex.Crypto.Monitor
{
    public class Registration
    {
        public Registration()
        { }

        public Registration(string context, RegistrationStates state)
        {
            Context = context;
            RegistraionState = state;
        }

        public string Context { get; set; }
        public RegistrationStates RegistraionState { get; set; }

        public override string ToString()
        {
            return string.Format("Context: [{0}] State: [{1}]", Context, RegistraionState.ToString());
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Registration);
        }

        public bool Equals(Registration other)
        {
            // The GetType comparison keeps an instance of a derived type from equalling a base
            // instance.
            return other == null ? false :
                GetType().Equals(other.GetType()) &&
                Context.ToLower() == other.Context.ToLower() &&
                RegistraionState == other.RegistraionState;
        }

        public override int GetHashCode()
        {
            // Lowercases the context the same way Equals does, so equal keys hash alike; a null
            // context hashes as 0.
            return (Context == null ? 0 : Context.ToLower().GetHashCode()) ^ RegistraionState.GetHashCode();
        }

        public static bool operator ==(Registration reg1, Registration reg2)
        {
            // Casting to object keeps the null test from recursing into this operator.
            if (((object)reg1) == null)
                return (Object)reg2 == null;

            return reg1.Equals(reg2);
        }


        public static bool operator !=(Registration reg1, Registration reg2)
        {
            return !(reg1 == reg2);
        }
    }
}
