/*
 * Describes a value syntax: its length bounds and value multiplicity are fixed at construction,
 * and its trait flags all default to false. A subclass overrides only the flags that apply to it
 * and must supply ValueType. GetValueType combines ValueType with the multiplicity to give either
 * the single-value type or an array of it.
 */
using System;

namespace CALVATIA.DICOM3.Syntax
{
    public abstract class ValueSyntax
    {
        private ValueSyntax() : this(0, 0, new ValueMultiplicity(1, 1))
        {

        }

        /// <summary>
        /// Stores the bounds as given, without checking them; UTSyntax, for example, passes a
        /// maximum of -1.
        /// </summary>
        protected ValueSyntax(int minLength, int maxLength, ValueMultiplicity vm)
        {
            this.MaxLength = maxLength;
            this.MinLength = minLength;
            this.ValueMultiplicity = vm;
        }

        /// <summary>
        /// Every flag here is false unless a subclass overrides it; UTSyntax, for example, sets
        /// only IsString, HasLineFeed and HasTrailingSpaces.
        /// </summary>
        public virtual bool IsString => false;

        public virtual bool IsApplicationEntity => false;

        public virtual bool IsAgeString => false;

        public virtual bool IsElement => false;

        public virtual bool IsIntegerString => false;

        public virtual bool IsFloatingPoint => false;

        public virtual bool IsOther => false;

        public virtual bool IsDate => false;

        public virtual bool IsTime => false;

        public virtual bool IsAttributeTag => false;

        public virtual bool HasLineFeed => false;

        public virtual bool HasLeadingSpaces => false;

        public virtual bool HasTrailingSpaces => false;

        public virtual bool HasTrailingNull => false;

        public virtual bool IsDateTime => false;

        public virtual bool IsNumeric => false;

        public virtual bool IsPersonName => false;

        public virtual bool IsUnsigned => false;

        public virtual bool IsDecimalString => false;

        public virtual bool IsCodeString => false;

        public virtual int MaxLength { get; }

        public virtual int MinLength { get; }

        public virtual ValueMultiplicity ValueMultiplicity { get; }

        /// <summary>
        /// The type of one value; GetValueType builds the array type from it when more than one
        /// value is allowed.
        /// </summary>
        public abstract Type ValueType { get; }

        /// <summary>
        /// Gives an array type when more than one value is allowed, e.g. string[] for a maximum of
        /// 2 or for no maximum (zero or below); otherwise the single value type.
        /// </summary>
        public virtual Type GetValueType()
        {
            if (this.ValueMultiplicity.Max > 1 || this.ValueMultiplicity.Max <= 0)
            {
                return this.ValueType.MakeArrayType();
            }

            return this.ValueType;
        }
    }
}
