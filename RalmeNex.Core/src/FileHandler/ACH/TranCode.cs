/*
 * Transaction codes, each member valued at its two-digit code. The 2x codes are checking and the
 * 3x codes are savings; a second digit of 1 to 4 is a credit and 6 to 9 a debit, in the order
 * return, live, prenotification, remittance.
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum TranCode
    {
        CheckintCreditReturn = 21,
        CheckingCredit = 22,
        CheckingCreditPrenotification = 23,
        CheckingCreditRemittance = 24,

        CreckingDebitReturn = 26,
        CheckingDebit = 27,
        CheckingDebitPrenotification = 28,
        CheckingDebitRemittance = 29,
        
        SavingsCreditReturn = 31,
        SavingsCredit = 32,
        SavingsCreditPrenotification = 33,
        SavingsCreditRemittance = 34,

        SavingsDebitReturn = 36,
        SavingsDebit = 37,
        SavingsDebitPrenotification = 38,
        SavingsDebitRemittance = 39
    }
}
