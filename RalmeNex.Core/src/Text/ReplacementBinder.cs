using System;
using System.Collections.Generic;

namespace RalmeNex.Text
{
    /// <summary>
    /// Binds a given object to an ID formula and a composite formula, and
    /// evaluates them (using the bound object) to return both an ID and a Composite name.
    /// </summary>
    public class ReplacementBinder<T> where T : WELROZOClassBase
    {
        private string _idFormula = string.Empty;
        private string _compositeFormula = string.Empty;
        private WELROZOClassBase _welrozoClass = null;

        #region Construction

        /// <summary>
        /// Constructor.  Requires that the caller pass in legal arguments
        /// per the class specification to be worth a damn.
        /// </summary>
        /// <param name="welrozoClass"></param>
        /// <param name="idFormula"></param>
        /// <param name="compositeFormula"></param>
        public ReplacementBinder(WELROZOClassBase welrozoClass, string idFormula, string compositeFormula)
        {
            // validate inputs
            if (welrozoClass == null)
            {
                // Rejected early, so the ID and Composite getters never evaluate against null.
                throw new System.ArgumentNullException("welrozoClass");
            }
            if (Utilities.IsNullOrEmpty(idFormula))
            {
                throw new System.ArgumentNullException("idFormula");
            }
            if (Utilities.IsNullOrEmpty(compositeFormula))
            {
                throw new System.ArgumentNullException("compositeFormula");
            }

            _welrozoClass = welrozoClass;
            _idFormula = idFormula;
            _compositeFormula = compositeFormula;
        }
        #endregion

        /// <summary>
        /// Evaluates the formulas using the bound object and returns the resulting
        /// ID.
        /// </summary>
        public string ID
        {
            get
            {
                // The formula is evaluated again on every read, so it always reflects the object's
                // current values.
                return ReplacementExpression.ProcessExpression(_idFormula, new object[] { _welrozoClass });
            }
        }

        /// <summary>
        /// Evaluates the formulas using the bound object and returns the resulting
        /// Composite.
        /// </summary>
        public string Composite
        {
            get
            {
                return ReplacementExpression.ProcessExpression(_compositeFormula, new object[] { _welrozoClass });
            }
        }
    }

    public class ReplacementBinderList<T> : List<ReplacementBinder<T>> where T : WELROZOClassBase
    {
        public ReplacementBinderList(List<T> objects, string idFormula, string compositeFormula)
        {

            // validate inputs
            if (objects == null)
            {
                throw new System.ArgumentNullException("objects");
            }
            // The formulas are checked once here, so a null object inside the list is caught by
            // each binder's constructor instead.
            if (Utilities.IsNullOrEmpty(idFormula))
            {
                throw new System.ArgumentNullException("idFormula");
            }
            if (Utilities.IsNullOrEmpty(compositeFormula))
            {
                throw new System.ArgumentNullException("compositeFormula");
            }

            foreach (T welrozoClass in objects)
            {
                // Every binder shares the same two formulas; an empty list gives an empty binder
                // list.
                this.Add(new ReplacementBinder<T>(welrozoClass, idFormula, compositeFormula));
            }
        }

    }
}
