/*
 * Models a boolean value, optionally joined to a second term by And, Or or Xor, with the result
 * computed on demand by Value. Every constructor sets the operator through the Operator setter, so
 * any undefined operator becomes None. Reduce folds the current result into the first term,
 * optionally taking a second term and operator from another expression, then blocks further
 * reductions. Implicit conversions and the &, |, true and false operators let instances mix with
 * plain bools, and & and | return a new single-term expression.
 */
using System;

namespace RalmeNex.Logic
{
   public class BooleanExpression : ICloneable
   {
      private bool _term1 = false;
      /// <summary>
      /// Null only after the constructor that takes an operator but no second term; the single-term
      /// constructor leaves it false with operator None, and in both cases Value returns _term1.
      /// </summary>
      private bool? _term2 = false;
      private BooleanOperators _op = BooleanOperators.None;
      /// <summary>
      /// Set by either Reduce overload; once true, later Reduce calls do nothing.
      /// </summary>
      private bool _reduced = false;

      public BooleanExpression(bool term) {
         this._term1 = term;
      }

      public BooleanExpression(bool term1, BooleanOperators op, bool term2) {
         this._term1 = term1;
         this._term2 = term2;
         this.Operator = op;
      }

      /// <summary>
      /// An unrecognised operator name falls back to None through OperatorFromString, so Value then
      /// returns term1 alone.
      /// </summary>
      public BooleanExpression(bool term1, string op, bool term2)
         : this(term1, OperatorFromString(op), term2) {
      }

      /// <summary>
      /// With no second term Value returns term1 whatever operator is given, though ToString still
      /// prints the symbol, e.g. (true, And) prints "(True &amp; ) = True".
      /// </summary>
      public BooleanExpression(bool term1, BooleanOperators op) {
         this._term1 = term1;
         this._term2 = null;
         this.Operator = op;
      }

      public BooleanExpression(bool term1, string op)
         : this(term1, OperatorFromString(op)) {
      }

      public bool Term1 {
         get { return this._term1; }
      }

      public bool? Term2 {
         get { return this._term2; }
      }

      public BooleanOperators Operator {
         get { return this._op; }
         private set {
            // IsDefined also catches integers cast to the enum, including numeric strings that
            // Enum.Parse accepts.
            if ( Enum.IsDefined(typeof(BooleanOperators), value) )
               this._op = value;
            else
               this._op = BooleanOperators.None;
         }
      }

      public bool Reduced {
         get { return this._reduced; }
      }

      public bool Value {
         get {
            if ( this._term2 == null )
               return this._term1;

            switch ( this._op ) {

               case BooleanOperators.And:
                  return this._term1 && this._term2.Value;

               case BooleanOperators.Or:
                  return this._term1 || this._term2.Value;

               case BooleanOperators.Xor:
                  return this._term1 ^ this._term2.Value;

               default:  // BooleanOperators.None
                  return this._term1;
            } 
         }
      }

      public void Reduce() {
         if ( !this._reduced ) {
            // Value is read before the operator is cleared; with None it would simply return
            // _term1, and the stale _term2 no longer affects Value.
            this._term1 = this.Value;
            this._op = BooleanOperators.None;
            this._reduced = true;
         }
      }

      /// <summary>
      /// Chains another expression: the current result becomes the first term, rhs's Value the
      /// second, and rhs's operator joins them. E.g. (true And false) reduced with (true, Or) gives
      /// false Or true, so Value is true.
      /// </summary>
      public void Reduce(BooleanExpression rhs) {
         if ( !this._reduced ) {

            this._term1 = this.Value;
            this._term2 = rhs;
            this._op = rhs.Operator;
            this._reduced = true;
         }
      }

      public override string ToString() {
         switch ( this._op ) {
            case BooleanOperators.None:
               // OpSymbol(None) is empty, so a reduced true expression prints "(True) = True."
               // with the period marking it as reduced.
               return string.Format("({0}{1}) = {2}{3}", OpSymbol(this._op), this._term1, this.Value, this._reduced ? "." : String.Empty);

            default:
               return string.Format("({0} {1} {2}) = {3}{4}", this._term1, OpSymbol(this._op), this._term2, this.Value, this._reduced ? "." : String.Empty);
         }
      }

      #region operators and casting...

      public static BooleanOperators OperatorFromString(string op) {
         try {
            // Matching ignores case, so "xor" and "XOR" both parse; null or unknown names throw
            // inside Enum.Parse and map to None.
            return (BooleanOperators)Enum.Parse(typeof(BooleanOperators), op, true);
         }
         catch {
            return BooleanOperators.None;
         }
      }

      public static implicit operator BooleanExpression(bool value) {
         return new BooleanExpression(value);
      }

      public static implicit operator bool(BooleanExpression value) {
         return value.Value;
      }

      /// <summary>
      /// With operator true and false defined, this overload lets &amp;&amp; on two expressions
      /// compile, and rhs is evaluated only when lhs is true.
      /// </summary>
      public static BooleanExpression operator & (BooleanExpression lhs, BooleanExpression rhs) {
         return lhs.Value && rhs.Value;
      }

      public static BooleanExpression operator & (bool lhs, BooleanExpression rhs) {
         return lhs && rhs.Value;
      }

      public static BooleanExpression operator & (BooleanExpression lhs, bool rhs) {
         // The non-short-circuit & gives the same result as &&; the bool is wrapped into a new
         // single-term expression by the implicit conversion.
         return lhs.Value & rhs;
      }

      public static BooleanExpression operator | (BooleanExpression lhs, BooleanExpression rhs) {
         return lhs.Value || rhs.Value;
      }

      public static BooleanExpression operator | (bool lhs, BooleanExpression rhs) {
         return lhs || rhs.Value;
      }

      public static BooleanExpression operator | (BooleanExpression lhs, bool rhs) {
         return lhs.Value | rhs;
      }

      public static bool operator true (BooleanExpression value) {
         return value.Value;
      }

      public static bool operator false (BooleanExpression value) {
         return !value.Value;
      }

      public static bool operator ! (BooleanExpression value) {
         return !value.Value;
      }

      public static string OpSymbol(BooleanOperators op) {
         switch ( op ) {
            case BooleanOperators.And:
               return "&";

            case BooleanOperators.Or:
               return "|";

            case BooleanOperators.Xor:
               return "^";

            default:
               return String.Empty;
         }
      }
      #endregion

      object System.ICloneable.Clone() {
         return this.Clone();
      }

      /// <summary>
      /// The copy keeps the terms and operator but not the reduced flag, so it can be reduced
      /// again.
      /// </summary>
      public BooleanExpression Clone() {
         if ( this._term2 == null )
            return new BooleanExpression(this._term1, this._op);
         else
            return new BooleanExpression(this._term1, this._op, this._term2.Value);
      }
   }

}
