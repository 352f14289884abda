/*
 * Carries a snapshot of an IBalanceable's balance, credit and debit counts and totals, copied when
 * the arguments are built, so handlers see the values as they stood before the change.
 */
using System;

namespace RalmeNex
{
    /// <summary>
    /// Provides data for the BalanceIncremented, BalanceDecremented, and BalanceChanged events.
    /// </summary>
    public class BalanceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Treats the sender as new by passing true for senderNew.
        /// </summary>
        public BalanceChangedEventArgs(IBalanceable forOldValues)
            : this(forOldValues, true)
        {
        }

        private decimal _balance = default(decimal);
        private int _numDebits = default(int);
        private int _numCredits = default(int); 
        private decimal _debitTotal = 0.0m;
        private decimal _creditTotal = 0.0m;
        private bool _senderNew = true;
        /// <summary>
        /// Copies each value from forOldValues once, so later changes to that object do not show
        /// here; a null forOldValues throws NullReferenceException on the first read.
        /// </summary>
        public BalanceChangedEventArgs(IBalanceable forOldValues, bool senderNew)
        {
            _balance = forOldValues.Balance;
            _numCredits = forOldValues.NumCredits;
            _numDebits = forOldValues.NumDebits;
            _creditTotal = forOldValues.CreditTotal;
            _debitTotal = forOldValues.DebitTotal;
            _senderNew = senderNew;
        }

        /// <summary>
        /// Balance is the only value a handler can overwrite after construction; the counts and
        /// totals stay as copied.
        /// </summary>
        public decimal Balance
        {
            get
            {
                return _balance;
            }
            set
            {
                _balance = value;
            }
        }
        public int NumDebits
        {
            get
            {
                return _numDebits;
            }
        }

        public int NumCredits
        {
            get
            {
                return _numCredits;
            }
        }
        public decimal DebitTotal
        {
            get
            {
                return _debitTotal;
            }
        }

        public decimal CreditTotal
        {
            get
            {
                return _creditTotal;
            }
        }
        public bool SenderNew
        {
            get
            {
                return _senderNew;
            }
        }
        /// <summary>
        /// Lists all six values, for example 'Balance: 10.5 NumCredits: 2 NumDebits: 1 CreditTotal:
        /// 12.5 DebitTotal: 2 SenderNew True'.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Balance: {0} NumCredits: {1} NumDebits: {2} CreditTotal: {3} DebitTotal: {4} SenderNew {5}", this.Balance, this.NumCredits, this.NumDebits, this.CreditTotal, this.DebitTotal, this.SenderNew);
        }
    }
}
