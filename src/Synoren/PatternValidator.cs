/*
 * Checks strings against regular expressions and returns each result as a bool, with Run as a
 * console entry point that reads one line and reports whether it is an email address. Each
 * validator method builds its Regex objects on every call and combines IsMatch results with
 * negation and short-circuit &&, so later patterns run only when earlier checks pass. No state is
 * shared between calls, and Run uses only IsNotEmailAddress.
 */
using System;
using System.Text.RegularExpressions;

namespace Synoren
{
    class PatternValidator
    {
        public static void Run()
        {
            PatternValidator test = new PatternValidator();
            string input;

            Console.Write("Enter Test String: ");
            input = Console.ReadLine();

            // IsNotEmailAddress returns true for a non-match, so the negation makes this branch
            // the valid case.
            if (!test.IsNotEmailAddress(input))  
            {
                Console.WriteLine("{0} is valid email address.", input);
                return;
            }

            Console.WriteLine("{0} is not valid email address.", input);
        }

        /// <summary>
        /// The second pattern decides the result only when the first does not match; a
        /// first-pattern match returns false without testing the second.
        /// </summary>
        public bool MatchesSecondIfFirstAbsent(string strToValidate)
        {
            Regex objFirstPattern = new Regex("");
            Regex objSecondPattern = new Regex("");

            if (!objFirstPattern.IsMatch(strToValidate))
            {
                return objSecondPattern.IsMatch(strToValidate);
            }

            return false;
        }

        /// <summary>
        /// True means the pattern was found nowhere in the string, because IsMatch searches the
        /// whole input unless the pattern anchors itself.
        /// </summary>
        public bool IsNotMatchingPatternA(string strToValidate)
        {
            Regex objPattern = new Regex("");
            return !objPattern.IsMatch(strToValidate);
        }

        /// <summary>
        /// Same decision as MatchesSecondIfFirstAbsent: the fallback pattern is tried only after
        /// the first pattern misses.
        /// </summary>
        public bool MatchesFallbackPattern(string strToValidate)
        {
            Regex objFirstPattern = new Regex("");
            Regex objFallbackPattern = new Regex("");

            if (!objFirstPattern.IsMatch(strToValidate))
            {
                return objFallbackPattern.IsMatch(strToValidate);
            }

            return false;
        }

        /// <summary>
        /// True only when both excluded patterns miss and the included one matches; &amp;&amp;
        /// stops at the first failing check.
        /// </summary>
        public bool MatchesOnlyIncludedPatterns(string strToValidate)
        {
            Regex objExcludedPattern = new Regex("");
            Regex objIncludedPattern = new Regex("");
            Regex objSecondExcludedPattern = new Regex("");

            return !objExcludedPattern.IsMatch(strToValidate) &&
                objIncludedPattern.IsMatch(strToValidate) &&
                !objSecondExcludedPattern.IsMatch(strToValidate);
        }

        public bool MatchesCombinedRules(string strToValidate)
        {
            Regex objExcludedPattern = new Regex("");
            Regex objFirstRejectedPattern = new Regex("");
            Regex objSecondRejectedPattern = new Regex("");
            string strFirstPattern = "";
            string strSecondPattern = "";
            // The combined pattern is joined from literal pieces around two strings, so editing
            // either string changes this one Regex.
            Regex objCombinedPattern = new Regex("" + strFirstPattern + "" + strSecondPattern + "");

            // All three rejection patterns must miss before the combined pattern is tried.
            return !objExcludedPattern.IsMatch(strToValidate) &&
                !objFirstRejectedPattern.IsMatch(strToValidate) &&
                !objSecondRejectedPattern.IsMatch(strToValidate) &&
                objCombinedPattern.IsMatch(strToValidate);
        }

        public bool IsNotEmailAddress(string strToValidate)
        {
            // Anchored at both ends: one or more letters, digits, spaces, underscores, hyphens or
            // dots, then '@', more of the same, then a dot and 2 to 15 letters. A string with no
            // '@' fails, as does one whose last dot is followed by a single letter or a digit.
            Regex emailPattern = new Regex(@"^([A-Za-z0-9 _\-\.])+\@([A-Za-z0-9 _\-\.])+\.([A-Za-z]{2,15})$");

            return !emailPattern.IsMatch(strToValidate);
        }

        /// <summary>
        /// Same structure as IsNotMatchingPatternA: true when the pattern does not match.
        /// </summary>
        public bool IsNotMatchingPatternC(string strToValidate)
        {
            Regex objPattern = new Regex("");
            return !objPattern.IsMatch(strToValidate);
        }
    }
}
