/*
 * Turns the text fields of one Unimod specificity entry into typed, read-only values.
 * Classification and position strings are matched against fixed spellings, the site becomes either
 * a single residue or a terminal marker, and the group number is parsed as an integer. Any
 * unrecognised text makes the constructor throw, so a constructed instance has every field
 * resolved. Neutral losses are the one mutable part, appended one at a time after construction
 * through AddNeutralLoss.
 */
using System;
using System.Collections.Generic;
using BaseLib.Mol;

namespace MsLib.Parse
{
    public class UnimodSpecificity
    {
        private readonly UnimodSpecificityClassification classification;
        private readonly bool hidden;
        private readonly ModificationPosition position;
        private readonly string site;
        private readonly ModificationSiteType siteType;
        private readonly int specGroup;

        /// <summary>
        /// Starts empty and grows only through AddNeutralLoss, in call order.
        /// </summary>
        private readonly List<UnimodNeutralLoss> neutralLosses = new List<UnimodNeutralLoss>();

        public UnimodSpecificity(string classification, string hidden, string position, string site, string specGroup)
        {
            // Matching is exact and case-sensitive: "post-translational" or a trailing space
            // misses every case and throws, and a null string also falls through to default.
            switch (classification)
            {
                case "Post-translational":
                    this.classification = UnimodSpecificityClassification.PostTranslational;
                    break;
                case "Multiple":
                    this.classification = UnimodSpecificityClassification.Multiple;
                    break;
                case "Artefact":
                    this.classification = UnimodSpecificityClassification.Artefact;
                    break;
                case "Chemical derivative":
                    this.classification = UnimodSpecificityClassification.ChemicalDerivative;
                    break;
                case "Isotopic label":
                    this.classification = UnimodSpecificityClassification.IsotopicLabel;
                    break;
                case "Other glycosylation":
                    this.classification = UnimodSpecificityClassification.OtherGlycosylation;
                    break;
                case "N-linked glycosylation":
                    this.classification = UnimodSpecificityClassification.NLinkedGlycosylation;
                    break;
                case "Other":
                    this.classification = UnimodSpecificityClassification.Other;
                    break;
                case "Pre-translational":
                    this.classification = UnimodSpecificityClassification.PreTranslational;
                    break;
                case "Non-standard residue":
                    this.classification = UnimodSpecificityClassification.NonStandardResidue;
                    break;
                case "Co-translational":
                    this.classification = UnimodSpecificityClassification.CoTranslational;
                    break;
                case "O-linked glycosylation":
                    this.classification = UnimodSpecificityClassification.OLinkedGlycosylation;
                    break;
                case "Synth. pep. protect. gp.":
                    this.classification = UnimodSpecificityClassification.SynthPepProtectGp;
                    break;
                case "AA substitution":
                    this.classification = UnimodSpecificityClassification.AaSubstitution;
                    break;
                default:
                    // The message carries the raw text, e.g. "Unknown classification: Foo", and is
                    // thrown as a plain Exception, so callers can only tell it apart by message.
                    throw new Exception("Unknown classification: " + classification);
            }
            // Takes the xs:boolean forms "0", "1", "true" and "false"; other text throws FormatException.
            this.hidden = System.Xml.XmlConvert.ToBoolean(hidden);
            // Same exact-match rule as classification; an unknown or null position throws before
            // the site is examined.
            switch (position)
            {
                case "Anywhere":
                    this.position = ModificationPosition.Anywhere;
                    break;
                case "Protein N-term":
                    this.position = ModificationPosition.ProteinNterm;
                    break;
                case "Any N-term":
                    this.position = ModificationPosition.AnyNterm;
                    break;
                case "Protein C-term":
                    this.position = ModificationPosition.ProteinCterm;
                    break;
                case "Any C-term":
                    this.position = ModificationPosition.AnyCterm;
                    break;
                default:
                    throw new Exception("Unknown position: " + position);
            }
            // Any one-character string counts as a residue, with no check that it is a known
            // amino-acid letter, so "C" and "X" both pass; a null site throws
            // NullReferenceException here rather than the "Unknown site" message.
            if (site.Length == 1)
            {
                siteType = ModificationSiteType.SingleAa;
                // Only this branch stores the text: for "N-term" or "C-term" the field keeps its
                // default null, and siteType alone records which terminus applies.
                this.site = site;
            }
            else if (site.Equals("N-term"))
                siteType = ModificationSiteType.NTerm;
            else if (site.Equals("C-term"))
                siteType = ModificationSiteType.CTerm;
            else
                throw new Exception("Unknown site: " + site);
            // Parsed last, with the current culture: non-numeric text such as "" throws
            // FormatException and values outside Int32 range throw OverflowException, so no
            // instance is returned.
            this.specGroup = int.Parse(specGroup);
        }

        /// <summary>
        /// The one-letter residue, or null when the site is a terminus.
        /// </summary>
        public string Site
        {
            get { return site; }
        }

        /// <summary>
        /// Classification (e.g., "Post-translational")
        /// </summary>
        public UnimodSpecificityClassification Classification
        {
            get { return classification; }
        }

        /// <summary>
        /// Position (e.g., "Any N-term")
        /// </summary>
        public ModificationPosition Position
        {
            get { return position; }
        }

        public bool Hidden
        {
            get { return hidden; }
        }

        /// <summary>
        /// Specifitiy group (number)
        /// </summary>
        public int SpecGroup
        {
            get { return specGroup; }
        }

        /// <summary>
        /// No null or duplicate check; adding the same loss twice stores it twice.
        /// </summary>
        public void AddNeutralLoss(UnimodNeutralLoss neutralLoss)
        {
            neutralLosses.Add(neutralLoss);
        }
    }
}
