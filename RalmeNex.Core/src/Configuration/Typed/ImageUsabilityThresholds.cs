/*
 * Holds twelve integer thresholds for missing check-image fields, storing each one in the
 * inherited Attributes collection under its SettingName text and treating a value of zero or more
 * as enabled and any negative value as disabled. Alongside the stored values it keeps a flags mask
 * with one bit per enabled threshold. Every path that changes a value (constructor, property
 * setters, OnLoadSetting) calls setMask, so the mask follows the stored values. The Enabled
 * properties, HasAtLeastOneSet and IsThresholdEnabled all rely on the same rule in isSet.
 */
using System;
using System.Configuration;

namespace RalmeNex.Configuration.Typed
{
    [Serializable]
    public class ImageUsabilityThresholds : TypedConfiguration
    {
        #region Public Constants
        /// <summary>
        /// Each member is a distinct power of two, so enabled thresholds combine into one value;
        /// for example DateFieldMissing and SignatureMissing enabled give 1 | 16 = 17. The member
        /// names double as the attribute keys and as the setting names read from configuration.
        /// </summary>
        [Flags]
        public enum SettingName
        {
            None = 0,
            DateFieldMissing = 1,
            PayeeFieldMissing = 2,
            CourtesyAmountMissing = 4,
            LegalAmountMissing = 8,
            SignatureMissing = 16,
            PayorNameMissing = 32,
            MICRLineMissing = 64,
            MemoFieldMissing = 128,
            PayorBankNameMissing = 256,
            PayeeEndorsementMissing = 512,
            BOFDEndorsementMissing = 1024,
            TransitEndorsementMissing = 2048
        };
        #endregion

        #region Private Constants
        /// <summary>
        /// Bit set for each threshold whose value is zero or more; it is changed only through
        /// setMask, or reset in init.
        /// </summary>
        private SettingName _settingsMask = SettingName.None;
        #endregion

        #region Constructors & Destructor
        /// <summary>
        /// Every threshold starts at -1, so a default instance has every threshold disabled and an
        /// empty mask.
        /// </summary>
        public ImageUsabilityThresholds()
            : this(-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1)
        {
        }
        public ImageUsabilityThresholds(
            int dateMissingThreshold,
            int payeeMissingThreshold,
            int courtesyAmountMissingThreshold,
            int legalAmountMissingThreshold,
            int signatureMissingThreshold,
            int payorNameMissingThreshold,
            int micrLineMissingThreshold,
            int memoMissingThreshold,
            int payorBankNameMissingThreshold,
            int payeeEndorsementMissingThreshold,
            int bofdEndorsementMissingThreshold,
            int transitEndorsementMissingThreshold)
        {
            // Adds the twelve attributes and builds the mask from the given values, so all the
            // threshold properties can read their keys after construction.
            init(
            dateMissingThreshold,
            payeeMissingThreshold,
            courtesyAmountMissingThreshold,
            legalAmountMissingThreshold,
            signatureMissingThreshold,
            payorNameMissingThreshold,
            micrLineMissingThreshold,
            memoMissingThreshold,
            payorBankNameMissingThreshold,
            payeeEndorsementMissingThreshold,
            bofdEndorsementMissingThreshold,
            transitEndorsementMissingThreshold);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Specialized Getter that returns TRUE if any of the twelve image usability thresholds is enabled.
        /// </summary>
        public bool HasAtLeastOneSet
        {
            get { return (_settingsMask != SettingName.None); }
        }

        /// <summary>
        /// Read-only; callers can test one field with a bitwise AND against a SettingName member.
        /// </summary>
        public SettingName SettingsMask
        {
            get { return _settingsMask; }
        }

        /// <summary>
        /// Each Enabled property reads the stored threshold back and applies isSet, so it follows
        /// whatever was last set or loaded.
        /// </summary>
        public bool DateMissingEnabled
        {
            get { return isSet(DateMissingThreshold); }
        }
        public int DateMissingThreshold
        {
            // Reads the stored value back through Convert.ToInt32 under the key made from the enum
            // member's name.
            get { return Convert.ToInt32(Attributes[SettingName.DateFieldMissing.ToString()].Value); }
            // Each setter writes the attribute first and then updates the mask bit, so a negative
            // value clears that threshold's bit and any value of zero or more sets it.
            set
            {
                Attributes[SettingName.DateFieldMissing.ToString()].Value = value;
                setMask(value, SettingName.DateFieldMissing);
            }
        }

        public bool PayeeMissingEnabled
        {
            get { return isSet(PayeeMissingThreshold); }
        }
        public int PayeeMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.PayeeFieldMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.PayeeFieldMissing.ToString()].Value = value;
                setMask(value, SettingName.PayeeFieldMissing);
            }
        }

        public bool CourtesyAmountMissingEnabled
        {
            get { return isSet(CourtesyAmountMissingThreshold); }
        }
        public int CourtesyAmountMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.CourtesyAmountMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.CourtesyAmountMissing.ToString()].Value = value;
                setMask(value, SettingName.CourtesyAmountMissing);
            }
        }


        public bool LegalAmountMissingEnabled
        {
            get { return isSet(LegalAmountMissingThreshold); }
        }
        public int LegalAmountMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.LegalAmountMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.LegalAmountMissing.ToString()].Value = value;
                setMask(value, SettingName.LegalAmountMissing);
            }
        }


        public bool SignatureMissingEnabled
        {
            get { return isSet(SignatureMissingThreshold); }
        }
        public int SignatureMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.SignatureMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.SignatureMissing.ToString()].Value = value;
                setMask(value, SettingName.SignatureMissing);
            }
        }


        public bool PayorNameMissingEnabled
        {
            get { return isSet(PayorNameMissingThreshold); }
        }
        public int PayorNameMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.PayorNameMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.PayorNameMissing.ToString()].Value = value;
                setMask(value, SettingName.PayorNameMissing);
            }
        }

        public bool MicrLineMissingEnabled
        {
            get { return isSet(MicrLineMissingThreshold); }
        }
        public int MicrLineMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.MICRLineMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.MICRLineMissing.ToString()].Value = value;
                setMask(value, SettingName.MICRLineMissing);
            }
        }


        public bool MemoMissingEnabled
        {
            get { return isSet(MemoMissingThreshold); }
        }
        public int MemoMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.MemoFieldMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.MemoFieldMissing.ToString()].Value = value;
                setMask(value, SettingName.MemoFieldMissing);
            }
        }


        public bool PayorBankNameMissingEnabled
        {
            get { return isSet(PayorBankNameMissingThreshold); }
        }
        public int PayorBankNameMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.PayorBankNameMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.PayorBankNameMissing.ToString()].Value = value;
                setMask(value, SettingName.PayorBankNameMissing);
            }
        }


        public bool PayeeEndorsementMissingEnabled
        {
            get { return isSet(PayeeEndorsementMissingThreshold); }
        }
        public int PayeeEndorsementMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.PayeeEndorsementMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.PayeeEndorsementMissing.ToString()].Value = value;
                setMask(value, SettingName.PayeeEndorsementMissing);
            }
        }


        public bool BofdEndorsementMissingEnabled
        {
            get { return isSet(BofdEndorsementMissingThreshold); }
        }
        public int BofdEndorsementMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.BOFDEndorsementMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.BOFDEndorsementMissing.ToString()].Value = value;
                setMask(value, SettingName.BOFDEndorsementMissing);
            }
        }


        public bool TransitEndorsementMissingEnabled
        {
           get { return isSet(TransitEndorsementMissingThreshold); }
        }
        public int TransitEndorsementMissingThreshold
        {
            get { return Convert.ToInt32(Attributes[SettingName.TransitEndorsementMissing.ToString()].Value); }
            set
            {
                Attributes[SettingName.TransitEndorsementMissing.ToString()].Value = value;
                setMask(value, SettingName.TransitEndorsementMissing);
            }
        }
        #endregion



        #region Overridden Methods

        /// <summary>
        /// Enum.GetNames includes None, so this returns thirteen names: the twelve threshold keys
        /// plus None.
        /// </summary>
        public override string[] SettingNames
        {
            get { return Enum.GetNames(typeof(SettingName)); }
        }

        public override ConfigurationType Type
        {
            get { return ConfigurationType.Category; }
        }

        /// <summary>
        /// Handles one setting read from configuration: a known name with an integer value updates
        /// both the attribute and the mask, a known name with a non-integer value throws, and an
        /// unknown name is only logged.
        /// </summary>
        protected override void OnLoadSetting(ConfigurationSetting setting)
        {
            // This lookup ignores case, and so does the Enum.TryParse below.
            WELROZOAttributeState att = Attributes.GetElement(setting.Name, StringComparison.OrdinalIgnoreCase);
            SettingName settingName;

            // The parse result is ignored; if the name does not match a member, settingName stays
            // None, and setMask with None neither sets nor clears any bit.
            Enum.TryParse(setting.Name, true, out settingName);

            if (att != null)
            {
                int val;
                // Negative integers are accepted here and simply disable that threshold; text such
                // as "abc" or an empty value fails the parse.
                if (int.TryParse(setting.Value, out val))
                {
                    att.Value = val;
                    setMask(val, settingName);
                }
                else
                {
                    // The message names the category-qualified setting, such as
                    // ImageUsabilityThresholds.SignatureMissing, together with the rejected value.
                    throw new ConfigurationErrorsException(
                        string.Format(Resources.ERR_CONFIGSETTING_INVALID,
                                      setting.Value,
                                      string.Format("{0}.{1}", setting.ApplicationCategory, setting.Name)));
                }
            }
            else
            {
                // An unrecognised setting name does not stop loading; the instance keeps its
                // current values.
                Log.WarnFormat(Resources.WARN_INCORRECT_SETTING, setting.Name, Name);
            }
        }

        protected override void OnAddValidationRules()
        {
            // No current attribute value validation requirements
        }

        /// <summary>
        /// Kept as a literal string, so renaming the class does not change the category name that
        /// configuration uses.
        /// </summary>
        public override string CategoryName
        {
            get
            {
                // Equal to this class name
                return "ImageUsabilityThresholds";
            }
        }
        /// <summary>
        /// Casts the stored value straight to int rather than going through Convert.ToInt32 as the
        /// property getters do, so it relies on the attribute holding a boxed int.
        /// </summary>
        public int GetSettingByName(string name)
        {
            return (int)Attributes[name].Value;
        }
        /// <summary>
        /// Uses the same zero-or-more rule as the Enabled properties, but takes the key as text, so
        /// the name must match a stored key.
        /// </summary>
        public bool IsThresholdEnabled(string name)
        {
            return isSet((int)Attributes[name].Value);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Attributes are added before any mask work, because the mask is derived from the same
        /// arguments and does not read the attributes back.
        /// </summary>
        private void init(
            int date,
            int payee,
            int courtesyAmount,
            int legalAmount,
            int signature,
            int payorName,
            int micrLine,
            int memo,
            int payorBankName,
            int payeeEndorsement,
            int bofdEndorsement,
            int transitEndorsement)
        {
            // Add the twelve settings in the order they are to appear in the configuration file
            Attributes.Add(SettingName.DateFieldMissing.ToString(), date);
            Attributes.Add(SettingName.PayeeFieldMissing.ToString(), payee);
            Attributes.Add(SettingName.CourtesyAmountMissing.ToString(), courtesyAmount);
            Attributes.Add(SettingName.LegalAmountMissing.ToString(), legalAmount);
            Attributes.Add(SettingName.SignatureMissing.ToString(), signature);
            Attributes.Add(SettingName.PayorNameMissing.ToString(), payorName);
            Attributes.Add(SettingName.MICRLineMissing.ToString(), micrLine);
            Attributes.Add(SettingName.MemoFieldMissing.ToString(), memo);
            Attributes.Add(SettingName.PayorBankNameMissing.ToString(), payorBankName);
            Attributes.Add(SettingName.PayeeEndorsementMissing.ToString(), payeeEndorsement);
            Attributes.Add(SettingName.BOFDEndorsementMissing.ToString(), bofdEndorsement);
            Attributes.Add(SettingName.TransitEndorsementMissing.ToString(), transitEndorsement);

            // anyAreOn becomes true when at least one argument is zero or more; for example date =
            // 0 with all others -1 sets only bit 1.
            bool anyAreOn = false;
            anyAreOn |= setMask(date, SettingName.DateFieldMissing);
            anyAreOn |= setMask(payee, SettingName.PayeeFieldMissing);
            anyAreOn |= setMask(courtesyAmount, SettingName.CourtesyAmountMissing);
            anyAreOn |= setMask(legalAmount, SettingName.LegalAmountMissing);
            anyAreOn |= setMask(signature, SettingName.SignatureMissing);
            anyAreOn |= setMask(payorName, SettingName.PayorNameMissing);
            anyAreOn |= setMask(micrLine, SettingName.MICRLineMissing);
            anyAreOn |= setMask(memo, SettingName.MemoFieldMissing);
            anyAreOn |= setMask(payorBankName, SettingName.PayorBankNameMissing);
            anyAreOn |= setMask(payeeEndorsement, SettingName.PayeeEndorsementMissing);
            anyAreOn |= setMask(bofdEndorsement, SettingName.BOFDEndorsementMissing);
            anyAreOn |= setMask(transitEndorsement, SettingName.TransitEndorsementMissing);
            // With every argument negative, each setMask call has already cleared its bit, so this
            // leaves the mask at None.
            if (!anyAreOn)
            {
                _settingsMask = SettingName.None;
            }
        }

        /// <summary>
        /// Sets the given bit when test is zero or more, clears it otherwise, and returns whether
        /// it was set so init can accumulate the result.
        /// </summary>
        private bool setMask(int test, SettingName setting)
        {
            if (isSet(test))
            {
                _settingsMask |= setting;
                return true;
            }
            // ~setting keeps every other bit; with a mask of 17 and SignatureMissing (16), the
            // result is 1.
            _settingsMask &= ~setting;
            return false;
        }
        /// <summary>
        /// Zero counts as enabled; only negative values, such as the default -1, mean off.
        /// </summary>
        private bool isSet(int value)
        {
            return (value >= 0);
        }
        #endregion
    }
}
