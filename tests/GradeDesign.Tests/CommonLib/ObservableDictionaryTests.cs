/*
 * Checks that AddRange into an empty ObservableDictionary keeps the case-insensitive comparer
 * passed to its constructor, so "Field" is found as "FIELD".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class ObservableDictionaryTests
    {
        [Fact]
        public void AddRangeIntoEmptyDictionaryKeepsTheComparer()
        {
            var dictionary = new ObservableDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            dictionary.AddRange(new Dictionary<string, int> { { "Field", 1 } });

            Assert.True(dictionary.ContainsKey("FIELD"));
        }
    }
}
