/*
 * Keeps sixteen on/off switches for image quality warnings, and stores each one twice: as a named
 * entry in the inherited Attributes collection, keyed by the SettingName member's name, and as one
 * bit of a private flags mask. Construction calls init, which adds all sixteen entries and builds
 * the mask. After that, the Enabled property setters and OnLoadSetting change an entry and its bit
 * together, so Attributes and the mask stay in step only when changes go through them.
 * HasAtLeastOneSet and SettingsMask read the mask, while the getters and GetSettingByName read
 * Attributes. The front and rear subclasses share all of this and differ only in CategoryName.
 */
namespace RalmeNex.Configuration.Typed {
    using System;
    using System.Configuration;
    /// <summary>
    /// A group of settings that control which imaging quality warnings should be displayed to end-users
    /// </summary>
    [Serializable]
    public abstract class ImageQualityTests : TypedConfiguration {
        /// <summary>
        /// Chains to the sixteen-argument constructor with every test off, so Attributes gets all
        /// entries set to false and the mask ends as None (0). The subclasses' parameterless
        /// constructors land here too.
        /// </summary>
        public ImageQualityTests() : this(false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, false) { }

        /// <summary>
        /// Each test owns one bit, from 1 for UndersizeImage up to 1 &lt;&lt; 15 = 32768 for
        /// PartialImage, so any combination fits in 16 bits and all tests on gives 65535; for
        /// example UndersizeImage with OversizeImage is 1 | 32 = 33. Member names double as the
        /// Attributes keys and the setting names matched in OnLoadSetting, so renaming a member
        /// changes which stored setting it maps to.
        /// </summary>
        [Flags()]
        public enum SettingName {
            None = 0,

            UndersizeImage = 1,
            FoldedOrTornCorners = 1 << 1,
            FoldedOrTornEdges = 1 << 2,
            FramingError = 1 << 3,
            ExcessiveImageSkew = 1 << 4,
            OversizeImage = 1 << 5,
            PiggybackImage = 1 << 6,
            ImageTooLight = 1 << 7,
            ImageTooDark = 1 << 8,
            HorizontalStreaks = 1 << 9,
            BelowMinimumCompressedSize = 1 << 10,
            AboveMaximumCompressedSize = 1 << 11,
            ExcessiveSpotNoise = 1 << 12,
            FrontAndRearDimensionMismatch = 1 << 13,
            OutOfFocus = 1 << 14,
            PartialImage = 1 << 15
        }

        /// <summary>
        /// Bit set mirroring the Attributes values; it starts at None before any constructor body
        /// runs and is changed only by init and setMask.
        /// </summary>
        private SettingName _settingsMask = SettingName.None;
        /// <summary>
        /// Arguments are positional and follow the enum's bit order, so swapping two of them
        /// enables the wrong test without any error.
        /// </summary>
        public ImageQualityTests(bool undersizeImage, bool foldedOrTornCorners, bool foldedOrTornEdges, bool framingError, bool excessiveImageSkew, bool oversizeImage,
            bool piggybackImage, bool imageTooLight, bool imageTooDark, bool horizontalStreaks, bool belowMinCompressedSize, bool aboveMaxCompressedSize, 
            bool excessiveSpotNoise, bool frontRearDimension, bool outOfFocus, bool partialImage) {
            init(undersizeImage, foldedOrTornCorners, foldedOrTornEdges, framingError, excessiveImageSkew, oversizeImage,
            piggybackImage, imageTooLight, imageTooDark, horizontalStreaks, belowMinCompressedSize, aboveMaxCompressedSize,
            excessiveSpotNoise, frontRearDimension, outOfFocus, partialImage);
        }
        /// <summary>
        /// Read-only view of the bits; a caller can test one with a bitwise AND, e.g. (SettingsMask
        /// &amp; SettingName.OutOfFocus) != 0.
        /// </summary>
        public SettingName SettingsMask {
            get { return _settingsMask; }
        }

        /// <summary>
        /// Returns a boolean value indicating whether any tests are enabled, or not
        /// </summary>
        public bool HasAtLeastOneSet {
            // Checks the mask rather than Attributes, so it is only as current as the last setMask
            // call or init.
            get { return (_settingsMask != SettingName.None);   }
        }

        /// <summary>
        /// Gets or sets a boolean that depicts whether a test is enabled, or not
        /// </summary>
        public bool UndersizeImageEnabled {
            // Reads the stored value, a bool when written by init or the setter, through
            // Convert.ToBoolean; the key is the enum member name, not the property name.
            get { return Convert.ToBoolean(Attributes[SettingName.UndersizeImage.ToString()].Value); }
            set {
                // Writes the attribute first and then the matching bit; every Enabled setter below
                // follows this same two-step pattern, and leaving out the setMask call would leave
                // HasAtLeastOneSet and SettingsMask out of date.
                Attributes[SettingName.UndersizeImage.ToString()].Value = value;
                setMask(value, SettingName.UndersizeImage);
            }
        }

        public bool FoldedOrTornCornersEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.FoldedOrTornCorners.ToString()].Value); }
            set {
                Attributes[SettingName.FoldedOrTornCorners.ToString()].Value = value;
                setMask(value, SettingName.FoldedOrTornCorners);
            }
        }

        public bool FoldedOrTornEdgesEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.FoldedOrTornEdges.ToString()].Value); }
            set {
                Attributes[SettingName.FoldedOrTornEdges.ToString()].Value = value;
                setMask(value, SettingName.FoldedOrTornEdges);
            }
        }

        public bool FramingErrorEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.FramingError.ToString()].Value); }
            set {
                Attributes[SettingName.FramingError.ToString()].Value = value;
                setMask(value, SettingName.FramingError);
            }
        }

        public bool ExcessiveImageSkewEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.ExcessiveImageSkew.ToString()].Value); }
            set {
                Attributes[SettingName.ExcessiveImageSkew.ToString()].Value = value;
                setMask(value, SettingName.ExcessiveImageSkew);
            }
        }

        public bool OversizeImageEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.OversizeImage.ToString()].Value); }
            set {
                Attributes[SettingName.OversizeImage.ToString()].Value = value;
                setMask(value, SettingName.OversizeImage);
            }
        }

        public bool PiggybackImageEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.PiggybackImage.ToString()].Value); }
            set {
                Attributes[SettingName.PiggybackImage.ToString()].Value = value;
                setMask(value, SettingName.PiggybackImage);
            }
        }

        public bool ImageTooLightEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.ImageTooLight.ToString()].Value); }
            set {
                Attributes[SettingName.ImageTooLight.ToString()].Value = value;
                setMask(value, SettingName.ImageTooLight);
            }
        }

        public bool ImageTooDarkEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.ImageTooDark.ToString()].Value); }
            set {
                Attributes[SettingName.ImageTooDark.ToString()].Value = value;
                setMask(value, SettingName.ImageTooDark);
            }
        }

        public bool HorizontalStreaksEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.HorizontalStreaks.ToString()].Value); }
            set {
                Attributes[SettingName.HorizontalStreaks.ToString()].Value = value;
                setMask(value, SettingName.HorizontalStreaks);
            }
        }

        /// <summary>
        /// The property and the constructor use the short name, while the stored key is the full
        /// BelowMinimumCompressedSize member name.
        /// </summary>
        public bool BelowMinCompressedSizeEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.BelowMinimumCompressedSize.ToString()].Value); }
            set {
                Attributes[SettingName.BelowMinimumCompressedSize.ToString()].Value = value;
                setMask(value, SettingName.BelowMinimumCompressedSize);
            }
        }

        /// <summary>
        /// Keyed by AboveMaximumCompressedSize, the full member name, not the shortened property
        /// name.
        /// </summary>
        public bool AboveMaxCompressedSizeEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.AboveMaximumCompressedSize.ToString()].Value); }
            set {
                Attributes[SettingName.AboveMaximumCompressedSize.ToString()].Value = value;
                setMask(value, SettingName.AboveMaximumCompressedSize);
            }
        }

        public bool ExcessiveSpotNoiseEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.ExcessiveSpotNoise.ToString()].Value); }
            set {
                Attributes[SettingName.ExcessiveSpotNoise.ToString()].Value = value;
                setMask(value, SettingName.ExcessiveSpotNoise);
            }
        }

        /// <summary>
        /// Keyed by FrontAndRearDimensionMismatch, which differs from this property's name.
        /// </summary>
        public bool FrontRearDimensionEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.FrontAndRearDimensionMismatch.ToString()].Value); }
            set {
                Attributes[SettingName.FrontAndRearDimensionMismatch.ToString()].Value = value;
                setMask(value, SettingName.FrontAndRearDimensionMismatch);
            }
        }

        public bool OutOfFocusEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.OutOfFocus.ToString()].Value); }
            set {
                Attributes[SettingName.OutOfFocus.ToString()].Value = value;
                setMask(value, SettingName.OutOfFocus);
            }
        }

        public bool PartialImageEnabled {
            get { return Convert.ToBoolean(Attributes[SettingName.PartialImage.ToString()].Value); }
            set {
                Attributes[SettingName.PartialImage.ToString()].Value = value;
                setMask(value, SettingName.PartialImage);
            }
        }

        #region Abstract methods
        /// <summary>
        /// Enum.GetNames returns all seventeen members in value order, including None, which init
        /// never adds to Attributes.
        /// </summary>
        public override string[] SettingNames {
            get { return Enum.GetNames(typeof(SettingName)); }
        }

        public override ConfigurationType Type {
            get { return ConfigurationType.Category; }
        }

        /// <summary>
        /// Applies one loaded setting: finds the attribute by name ignoring case, parses the value
        /// as a bool, and updates attribute and bit together. A known name with a non-bool value
        /// throws, while an unknown name only logs a warning and leaves everything unchanged.
        /// </summary>
        protected override void OnLoadSetting(ConfigurationSetting setting) {
            WELROZOAttributeState state = this.Attributes.GetElement(setting.Name, StringComparison.OrdinalIgnoreCase);
            SettingName name;
            // The parse result is not checked; if the name is not an enum member, name is left at
            // None (0), and setMask with 0 changes no bits either way (|= 0, or &= ~0 which keeps
            // every bit). Case is ignored here as in the lookup above, so "outoffocus" maps to
            // OutOfFocus.
            Enum.TryParse<SettingName>(setting.Name, true, out name);
            if (state != null) {
                bool val;
                // bool.TryParse accepts only "True" or "False" in any letter case, with
                // surrounding whitespace allowed; values such as "1" or "yes" reach the throw.
                if (bool.TryParse(setting.Value, out val)) {
                    state.Value = val;
                    setMask(val, name);
                }
                else {
                    // The message carries the rejected value and the setting's full name as
                    // ApplicationCategory.Name.
                    throw new ConfigurationErrorsException(string.Format(Resources.ERR_CONFIGSETTING_INVALID, setting.Value, string.Format("{0}.{1}", setting.ApplicationCategory, setting.Name)));
                }
            }
            else {
                // No attribute matches the name, so the setting is skipped with a warning naming
                // this group rather than failing the load.
                Log.WarnFormat(Resources.WARN_INCORRECT_SETTING, setting.Name, this.Name);
            }
        }

        protected override void OnAddValidationRules() { /* No string validation needed here. */ }
        #endregion

        /// <summary>
        /// Base category name; the front and rear subclasses override it with their own.
        /// </summary>
        public override string CategoryName {
            get { return "ImageQuality"; }
        }

        #region Public methods
        /// <summary>
        /// Get the state of a given setting by name.  Converted automatically to bool.
        /// </summary>
        /// <param name="name">The name of the setting to get.</param>
        /// <returns>A bool representing the value of the setting.</returns>
        public bool GetSettingByName(string name) {
            // Reads Attributes directly, so name must be a stored key such as "OutOfFocus", the
            // enum member name rather than the property name.
            return Convert.ToBoolean(Attributes[name].Value);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Runs once from the constructor: it first registers all sixteen attributes with their
        /// initial values, then sets or clears the matching bits in the same order.
        /// </summary>
        private void init(bool undersizeImage, bool foldedOrTornCorners, bool foldedOrTornEdges, bool framingError, bool excessiveImageSkew, bool oversizeImage,
                bool piggybackImage, bool imageTooLight, bool imageTooDark, bool horizontalStreaks, bool belowMinCompressedSize, bool aboveMaxCompressedSize, 
                bool excessiveSpotNoise, bool frontRearDimension, bool outOfFocus, bool partialImage) {
            // Each key comes from ToString on a single defined enum member, which yields the
            // member's name.
            Attributes.Add(SettingName.UndersizeImage.ToString(), undersizeImage);
            Attributes.Add(SettingName.FoldedOrTornCorners.ToString(), foldedOrTornCorners);
            Attributes.Add(SettingName.FoldedOrTornEdges.ToString(), foldedOrTornEdges);
            Attributes.Add(SettingName.FramingError.ToString(), framingError);
            Attributes.Add(SettingName.ExcessiveImageSkew.ToString(), excessiveImageSkew);
            Attributes.Add(SettingName.OversizeImage.ToString(), oversizeImage);
            Attributes.Add(SettingName.PiggybackImage.ToString(), piggybackImage);
            Attributes.Add(SettingName.ImageTooLight.ToString(), imageTooLight);
            Attributes.Add(SettingName.ImageTooDark.ToString(), imageTooDark);
            Attributes.Add(SettingName.HorizontalStreaks.ToString(), horizontalStreaks);
            Attributes.Add(SettingName.BelowMinimumCompressedSize.ToString(), belowMinCompressedSize);
            Attributes.Add(SettingName.AboveMaximumCompressedSize.ToString(), aboveMaxCompressedSize);
            Attributes.Add(SettingName.ExcessiveSpotNoise.ToString(), excessiveSpotNoise);
            Attributes.Add(SettingName.FrontAndRearDimensionMismatch.ToString(), frontRearDimension);
            Attributes.Add(SettingName.OutOfFocus.ToString(), outOfFocus);
            Attributes.Add(SettingName.PartialImage.ToString(), partialImage);

            // Becomes true if any argument is true, because setMask returns its test argument and
            // each result is OR-ed in.
            bool setmask = false;

            setmask |= setMask(undersizeImage, SettingName.UndersizeImage);
            setmask |= setMask(foldedOrTornCorners, SettingName.FoldedOrTornCorners);
            setmask |= setMask(foldedOrTornEdges, SettingName.FoldedOrTornEdges);
            setmask |= setMask(framingError, SettingName.FramingError);
            setmask |= setMask(excessiveImageSkew, SettingName.ExcessiveImageSkew);
            setmask |= setMask(oversizeImage, SettingName.OversizeImage);
            setmask |= setMask(piggybackImage, SettingName.PiggybackImage);
            setmask |= setMask(imageTooLight, SettingName.ImageTooLight);
            setmask |= setMask(imageTooDark, SettingName.ImageTooDark);
            setmask |= setMask(horizontalStreaks, SettingName.HorizontalStreaks);
            setmask |= setMask(belowMinCompressedSize, SettingName.BelowMinimumCompressedSize);
            setmask |= setMask(aboveMaxCompressedSize, SettingName.AboveMaximumCompressedSize);
            setmask |= setMask(excessiveSpotNoise, SettingName.ExcessiveSpotNoise);
            setmask |= setMask(frontRearDimension, SettingName.FrontAndRearDimensionMismatch);
            setmask |= setMask(outOfFocus, SettingName.OutOfFocus);
            setmask |= setMask(partialImage, SettingName.PartialImage);

            // Handle the logic for enabling/disabling imaging tests as a whole
            if (!setmask) {
                // Reached only when every argument is false; each setMask call has then already
                // cleared its bit, so this sets the mask to None, the value it already holds.
                _settingsMask = SettingName.None;
            }
            else {
                // None is zero, so ~None has every bit set and this AND leaves the mask exactly as
                // the setMask calls built it.
                _settingsMask &= ~SettingName.None;
            }
        }

        /// <summary>
        /// Sets or clears one bit and returns the test value so init can accumulate it; e.g. with
        /// the mask at 33, setMask(false, UndersizeImage) gives 33 &amp; ~1 = 32, and setMask(true,
        /// ImageTooLight) then gives 32 | 128 = 160.
        /// </summary>
        private bool setMask(bool test, SettingName setting) {
            if (test) {
                _settingsMask |= setting;
            }
            else {
                _settingsMask &= ~setting;
            }
            return test;
        }
        #endregion
    }

    /// <summary>
    /// A group of settings that control which front imaging quality warnings should be displayed to end-users
    /// </summary>
    [Serializable]
    public class FrontImageQualityTests : ImageQualityTests {
        /// <summary>
        /// Implicitly calls the base parameterless constructor, so every front test starts off.
        /// </summary>
        public FrontImageQualityTests() { }
        /// <summary>
        /// Forwards the sixteen flags in the same order to the base constructor, which stores them
        /// through init.
        /// </summary>
        public FrontImageQualityTests(bool undersizeImage, bool foldedOrTornCorners, bool foldedOrTornEdges, bool framingError, bool excessiveImageSkew, bool oversizeImage,
            bool piggybackImage, bool imageTooLight, bool imageTooDark, bool horizontalStreaks, bool belowMinCompressedSize, bool aboveMaxCompressedSize, 
            bool excessiveSpotNoise, bool frontRearDimension, bool outOfFocus, bool partialImage) 
                : base(undersizeImage, foldedOrTornCorners, foldedOrTornEdges, framingError, excessiveImageSkew, oversizeImage, piggybackImage,
                imageTooLight, imageTooDark, horizontalStreaks, belowMinCompressedSize, aboveMaxCompressedSize, excessiveSpotNoise, 
                frontRearDimension, outOfFocus, partialImage) {  }
        #region Public properties

        /// <summary>
        /// Category name that tells the front group apart from the rear one and from the base
        /// "ImageQuality".
        /// </summary>
        public override string CategoryName {
            get { return "FrontImageQualityTests"; }
        }

        #endregion
    }

    /// <summary>
    /// A group of settings that control which rear imaging quality warnings should be displayed to end-users
    /// </summary>
    [Serializable]
    public class RearImageQualityTests : ImageQualityTests {
        /// <summary>
        /// Implicitly calls the base parameterless constructor, so every rear test starts off.
        /// </summary>
        public RearImageQualityTests() { }
        /// <summary>
        /// Forwards the sixteen flags unchanged and in order to the base constructor.
        /// </summary>
        public RearImageQualityTests(bool undersizeImage, bool foldedOrTornCorners, bool foldedOrTornEdges, bool framingError, bool excessiveImageSkew, bool oversizeImage,
            bool piggybackImage, bool imageTooLight, bool imageTooDark, bool horizontalStreaks, bool belowMinCompressedSize, bool aboveMaxCompressedSize, 
            bool excessiveSpotNoise, bool frontRearDimension, bool outOfFocus, bool partialImage) 
                : base(undersizeImage, foldedOrTornCorners, foldedOrTornEdges, framingError, excessiveImageSkew, oversizeImage, piggybackImage,
                imageTooLight, imageTooDark, horizontalStreaks, belowMinCompressedSize, aboveMaxCompressedSize, excessiveSpotNoise, 
                frontRearDimension, outOfFocus, partialImage) { }

        #region Properties

        /// <summary>
        /// Rear counterpart of the front group's category name; everything else comes from the base
        /// class.
        /// </summary>
        public override string CategoryName {
            get { return "RearImageQualityTests"; }
        }

        #endregion
    }
}
