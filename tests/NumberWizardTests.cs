/*
 * Covers lookups in the country dial-rule table and the number formatting built on them. A
 * number's country comes from the longest calling code that prefixes it, and rule digits are read
 * from the table's rule entries. NumberWizard formats numbers in international form, taking the
 * user's country code from the current culture. The culture test saves and restores CurrentCulture
 * in a finally block so that later code on the thread sees the original culture.
 */
using System.Globalization;
using BravaLor.GeneralLib;
using Xunit;

public class NumberWizardTests
{
    [Theory]
    [InlineData("+49 89 5550 501", "Germany")]
    [InlineData("+3545551234", "Iceland")]     // 354, not the 3x codes that also start it
    [InlineData("+35312345678", "Ireland")]
    [InlineData("+1 212 555 0107", "United States of America")] // code 1 is shared: the table's first
    [InlineData("+999 12", "")]
    public void Dial_rules_of_a_number_are_those_of_the_longest_calling_code_that_starts_it(string number, string country)
    {
        // An unknown code gives a result whose Name is an empty string.
        Assert.Equal(country, CountryCodeDialRules.GetCountryDialRulesFromDestinationNumber(number).Name);
    }

    [Fact]
    public void Rule_digits_and_code_lookup_read_the_table()
    {
        // The code lookup accepts a leading "+", a leading "00", or no prefix.
        Assert.Equal("810", CountryCodeDialRules.GetRuleDigits(CountryCodeDialRules.GetCountryDialRules("+7").InternationalRule));
        Assert.Equal("0", CountryCodeDialRules.GetRuleDigits(CountryCodeDialRules.GetCountryDialRules("0049").LongDistanceRule));
        Assert.Equal("", CountryCodeDialRules.GetRuleDigits(CountryCodeDialRules.GetCountryDialRules("39").LongDistanceRule));
    }

    [Fact]
    public void Numbers_take_the_users_country_from_the_culture()
    {
        CultureInfo saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("49", NumberWizardSupport.GetUserCountryCode());
            var wizard = new NumberWizard(NumberWizardSupport.GetUserCountryCode(), "");
            // The national prefix 0 is dropped and +49 is put in front.
            Assert.Equal("+49895550501", wizard.InternationalFormat("089 5550501"));
            Assert.Equal("+49895550501", wizard.InternationalFormat("0049 (89) 5550-501"));
            // A "(0)" after the country code is dropped as well.
            Assert.Equal("+442079460503", wizard.InternationalFormat("+44 (0)20 7946 0503"));
            // A string without digits formats to an empty string.
            Assert.Equal("", wizard.InternationalFormat("n/a"));
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal("+12125550107", new NumberWizard(NumberWizardSupport.GetUserCountryCode(), "").InternationalFormat("1 212 555 0107"));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }
}
