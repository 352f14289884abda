using System;
using System.Collections.Generic;
using System.Text;

namespace RalmeNex.Logic
{
    /// <summary>
    /// This class is necessary because Boolean has no evaluation operators or methods
    /// for parsing "sets" of Boolean values. As such, this class provides
    /// "value logic sets" that evaluate a set of Boolean values combined with
    /// And, Or and Xor operators according to an evaluation precedent.
    /// </summary>
    public class BooleanExpressionSet
    {
        /// <summary>
        /// The order in which operators are evaluated
        /// </summary>
        public enum EvaluationPrecedent : int
        {
            /// <summary>
            /// AndFirst folds each incoming And into the last stored value as it is added, so And
            /// binds tighter than Or and Xor.
            /// </summary>
            AndFirst = 0,
            /// <summary>
            /// OrFirst folds each incoming Or or Xor into the last stored value, so those bind
            /// tighter than And.
            /// </summary>
            OrFirst = 1,
        }

        #region Private Fields

        /// <summary>
        /// This is the evaluation precedent type
        /// </summary>
        private EvaluationPrecedent _precedent = EvaluationPrecedent.AndFirst;

        /// <summary>
        /// The boolean expression set
        /// </summary>
        private List<BooleanExpression> _set = null;

        /// <summary>
        /// This provides an internal string report of the changes as they happen
        /// </summary>
        private StringBuilder _stringReport = null;

        /// <summary>
        /// This flags if the set is evaluated
        /// </summary>
        private bool _evaluated = false;

        /// <summary>
        /// This is the value stored
        /// </summary>
        private bool _value = false;

        #endregion

        #region Constructor

        /// <summary>
        /// This provides a set of Boolean Expressions
        /// </summary>
        public BooleanExpressionSet() : this(EvaluationPrecedent.AndFirst) { }

        /// <summary>
        /// This provides a set of Boolean Expressions that evaluate a feature in a specific order
        /// </summary>
        public BooleanExpressionSet(EvaluationPrecedent precedent)
        {
            _precedent = precedent;
            _set = new List<BooleanExpression>();
            _stringReport = new StringBuilder();
        }
	
	    #endregion

        #region Public Properties
        /// <summary>
        /// Returns the boolean value of the expressoin set
        /// </summary>
        public bool Value
        {
            get
            {
                // The result is cached until the next add clears _evaluated.
                if (!_evaluated)
                {
                    // evaluate also collapses _set to a single value, so expressions added
                    // afterwards are combined with that result.
                    _value = evaluate();
                }

                return _value;
            }
        }

        /// <summary>
        /// Returns the evaluation precedent which was set at resolution
        /// </summary>
        public EvaluationPrecedent Precedent
        {
            get { return _precedent; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This adds an AND to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And operation</param>
        public void And(BooleanExpression value)
        {
            add(value, BooleanOperators.And);
        }

        /// <summary>
        /// This adds an AND to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And operation</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void And(BooleanExpression value, string note)
        {
            add(value, BooleanOperators.And, note);
        }

        /// <summary>
        /// This adds an Or to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And or Or operation</param>
        public void Or(BooleanExpression value)
        {
            add(value, BooleanOperators.Or);
        }

        /// <summary>
        /// This adds an Or to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And or Or operation</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void Or(BooleanExpression value, string note)
        {
            add(value, BooleanOperators.Or, note);
        }

        /// <summary>
        /// This adds an Xor to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And or Or operation</param>
        public void Xor(BooleanExpression value)
        {
            add(value, BooleanOperators.Xor);
        }

        /// <summary>
        /// This adds a Xor to the next Boolean value. This allows you to use Boolean 
        /// expressions with other Boolean expressions, so there is no order of 
        /// operations problems -- you add expressions as needed and get 
        /// an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="value">The value to determine if And or Or operation</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void Xor(BooleanExpression value, string note)
        {
            add(value, BooleanOperators.Xor, note);
        }

        /// <summary>
        /// This adds a Boolean Expression to the next Boolean value with a specified operator.
        /// This allows you to use Boolean expressions with other Boolean expressions, 
        /// so there is no order of operations problems -- you add expressions as needed 
        /// and get an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="op">The operation to use when adding this link</param>
        /// <param name="value">The bool expression</param>
        public void AddExpression(BooleanOperators op, BooleanExpression value)
        {
            add(value, op);
        }

        /// <summary>
        /// This adds a Boolean Expression to the next Boolean value with a specified operator.
        /// This allows you to use Boolean expressions with other Boolean expressions, 
        /// so there is no order of operations problems -- you add expressions as needed 
        /// and get an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="op">The operation to use when adding this link</param>
        /// <param name="value">The bool expression</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void AddExpression(BooleanOperators op, BooleanExpression value, string note)
        {
            add(value, op, note);
        }

        /// <summary>
        /// This adds a Boolean Expression to the next Boolean value with a specified operator.
        /// This allows you to use Boolean expressions with other Boolean expressions, 
        /// so there is no order of operations problems -- you add expressions as needed 
        /// and get an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="op">The operation to use when adding this link</param>
        /// <param name="value">The bool expression</param>
        public void AddExpression(BooleanOperators op, bool value)
        {
            BooleanExpression exp = new BooleanExpression(value);
            add(exp, op);
        }

        /// <summary>
        /// This adds a Boolean Expression to the next Boolean value with a specified operator.
        /// This allows you to use Boolean expressions with other Boolean expressions, 
        /// so there is no order of operations problems -- you add expressions as needed 
        /// and get an evaluation as needed. Also, the evaluation is not done again unless
        /// something is added to the Boolean Expression. It is a "singleton Boolean"
        /// </summary>
        /// <param name="op">The operation to use when adding this link</param>
        /// <param name="value">The bool expression</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void AddExpression(BooleanOperators op, bool value, string note)
        {
            BooleanExpression exp = new BooleanExpression(value);
            add(exp, op, note);
        }

        /// <summary>
        /// This adds an expression to the evaluation pipeline. This allows for AND or OR
        /// to be parsed out based on need. This first version acts like asserting a value.
        /// </summary>
        /// <param name="value">The expression</param>
        public void AddExpression(bool value)
        {
            BooleanExpression exp = new BooleanExpression(value);
            add(exp, BooleanOperators.None);
        }

        /// <summary>
        /// This adds an expression to the evaluation pipeline. This allows for AND or OR
        /// to be parsed out based on need. This first version acts like asserting a value.
        /// </summary>
        /// <param name="value">The expression</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void AddExpression(bool value, string note)
        {
            BooleanExpression exp = new BooleanExpression(value);
            add(exp, BooleanOperators.None, note);
        }

        /// <summary>
        /// This adds an expression to the evaluation pipeline. This allows for AND or OR
        /// to be parsed out based on need. This first version acts like asserting a value.
        /// </summary>
        /// <param name="value">The expression</param>
        public void AddExpression(BooleanExpression value)
        {
            add(value, BooleanOperators.None);
        }

        /// <summary>
        /// This adds an expression to the evaluation pipeline. This allows for AND or OR
        /// to be parsed out based on need. This first version acts like asserting a value.
        /// </summary>
        /// <param name="value">The expression</param>
        /// <param name="note">An accessory note to show how this came to be added</param>
        public void AddExpression(BooleanExpression value, string note)
        {
            add(value, BooleanOperators.None, note);
        }

        /// <summary>
        /// This returns a string report of the Boolean expressions according to how
        /// they have been added
        /// </summary>
        /// <returns>The Boolean string report of the added operations</returns>
        public override string ToString()
        {
            StringBuilder buffer = new StringBuilder();

            buffer.AppendFormat("BooleanExpressionSet ({0}):\n", _precedent);
            buffer.Append(_stringReport); // Append the action report
            // Reading Value here runs evaluation if it is pending, which collapses the stored set
            // as a side effect of printing.
            buffer.AppendFormat("[gives]\t{0}]", Value);
            buffer.AppendLine();

            return buffer.ToString();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds a value with a specified operator against other added values
        /// </summary>
        /// <param name="value">The value to add</param>
        /// <param name="op">The operator to use for the added value</param>
        /// <param name="note">An accessory note for the report</param>
        private bool add(BooleanExpression value, BooleanOperators op, string note)
        {
            // Every call is logged to the report, including one that throws just below.
            _stringReport.AppendFormat("[{1}]\t{0}\t({2})\n", value, op, note);

            // This adds the initial value
            if (op == BooleanOperators.None)
            {
                // An operand with no operator is allowed only as the first entry; once the set has
                // any value, a None operand throws.
                if (_set.Count < 1)
                    _set.Add(value);
                else
                    throw new InvalidOperationException(Resources.ERR_BOOLEXSET_MISSING_OP);
            }
            else // This adds the nth next value
            {
                // The precedence folding happens as values are added, not at evaluation, so the
                // precedence chosen at construction cannot change later.
                if (_precedent == EvaluationPrecedent.AndFirst)
                {
                    addAndPrecedes(op, value);
                }
                else
                {
                    addOrPrecedes(op, value);
                }
            }

            // Any add marks the cached Value as stale.
            _evaluated = false; // remember to re-evalute after a change

            return true;
        }
        
        /// <summary>
        /// Overload
        /// </summary>
        /// <param name="value">The value to add</param>
        /// <param name="op">The operator to use for the added value</param>
        /// <returns>True when added</returns>
        private bool add(BooleanExpression value, BooleanOperators op)
        {
            return add(value, op, string.Empty);
        }

        /// <summary>
        /// Evaluates an incoming AND directly against the last value,
        /// so that AND takes precedence over the other operators
        /// </summary>
        /// <param name="op">The operation to use when adding this link</param>
        /// <param name="value">The bool expression to add</param>
        private void addAndPrecedes(BooleanOperators op, BooleanExpression value)
        {
            // When the set is empty, the first operand is stored as given and its operator is
            // dropped when the set is later folded.
            if (_set.Count > 0) // There is a value
            {
                BooleanExpression exp1 = _set[_set.Count - 1]; // Get last value

                // Such as; A || B && C is A || (B && C)
                if (op == BooleanOperators.And)
                {
                    // Example: true Or false, then And false. The false And false folds to false
                    // and keeps the stored Or, so the set becomes true Or false, which gives true.
                    BooleanExpression newEx = new BooleanExpression(
                        (bool)exp1, op, (bool)value);

                    // Now add the evaluation and set the new operator
                    _set[_set.Count - 1] = new BooleanExpression(newEx.Value, exp1.Operator);
                }
                else // Normal addition after the last value
                {
                    // Only the bool value is kept with the new operator, so any structure inside
                    // the incoming expression is lost.
                    _set.Add(new BooleanExpression((bool)value, op));
                }
            }
            else // The first value is now added directly
            {
                _set.Add(value);
            }
        }

        /// <summary>
        /// Evaluates an incoming OR or XOR directly against the last value,
        /// so that OR and XOR take precedence over AND
        /// </summary>
        /// <param name="op">The incoming operationg</param>
        /// <param name="value">The new boolean expression</param>
        private void addOrPrecedes(BooleanOperators op, BooleanExpression value)
        {
            if (_set.Count > 0)
            {
                BooleanExpression exp1 = _set[_set.Count - 1];

                if (op == BooleanOperators.Or || op == BooleanOperators.Xor)
                {
                    // Example under OrFirst: true And false, then Or true. The last value false Or
                    // true becomes true, so the set is true And true.
                    BooleanExpression sub = new BooleanExpression((bool)exp1, op, (bool)value);
                    sub.Reduce();

                    // The reduced value replaces the last value and keeps its operator
                    _set[_set.Count - 1] = new BooleanExpression(sub.Value, exp1.Operator);
                }
                else
                {
                    _set.Add(new BooleanExpression((bool)value, op));
                }
            }
            else
            {
                _set.Add(value);
            }
        }

        /// <summary>
        /// This evaluates the Boolean expression set and reduces it to a single
        /// expression that is evaluated for et ternally on future requests without 
        /// changes in state
        /// </summary>
        /// <returns>The resulting Boolean value as evaluated</returns>
        private bool evaluate()
        {
            _evaluated = true; // Until a new value is asserted, don't renew evaluation

            BooleanExpression result = null;

            // A single entry is returned without collapsing, since it already stands alone.
            if (_set.Count == 1)
            {
                return _set[0].Value;
            }
            else if (_set.Count > 1)
            {
                result = _set[0];
                BooleanExpression next = null;

                // The remaining entries are applied strictly left to right. Each entry's operator
                // joins it to the running result; the first entry's operator is never used.
                for (int i = 1; i < _set.Count; i++)
                {
                    next = _set[i];
                    result = new BooleanExpression(result.Value, next.Operator, next.Value);
                }

                // COMPRESS _set TO THE RESULTING EXPRESSION SO
                // RE-EVALUATION DOESN'T MESS UP ORDER OF OPERATIONS
                _set.Clear();
                // The collapsed value carries None, so it acts as a plain first operand for later
                // adds.
                _set.Add(new BooleanExpression(result.Value, BooleanOperators.None));

                return result.Value;
            }
            else
            {
                // An empty set evaluates to false.
                return false;
            }
        }

        /// <summary>
        /// This reduces one whole set to another on evaluation for ordering
        /// </summary>
        /// <param name="lhs">The left hand side boolean expression</param>
        /// <param name="rhs">The right hand side boolean expression</param>
        /// <returns>The reduced expression carrying the right hand operator</returns>
        private BooleanExpression reduce(BooleanExpression lhs, BooleanExpression rhs)
        {
            // Combines the two using the left side's operator, then gives the result the right
            // side's operator so it can join the next operand.
            BooleanExpression te = new BooleanExpression(lhs.Value, lhs.Operator, rhs.Value);
            return new BooleanExpression(te.Value, rhs.Operator);
        }

        #endregion
    }
}
