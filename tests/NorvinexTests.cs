using System.Linq;
using Norvinex;
using Xunit;

namespace Enterprise.Tests
{
    public class NorvinexTests
    {
        [Fact]
        public void Predict_finds_the_class_of_the_longest_known_phrase_and_ToTable_lists_its_reference_rows()
        {
            var classifier = Classifier.Create();

            var reduced = classifier.Predict("Thịt lợn xay");
            Assert.Equal(1, reduced.Predict);
            var table = classifier.ToTable(reduced);
            Assert.Equal("Thịt lợn", table.DefaultView[0]["Receiver"]);
            Assert.Equal("AFT", table.DefaultView[0]["Mode"]);

            var notReduced = classifier.Predict("dầu thô nhập khẩu");
            Assert.Equal(0, notReduced.Predict);
            Assert.Equal("BET", classifier.ToTable(notReduced).Rows[0]["Mode"]);
        }

        [Fact]
        public void Predict_gives_an_empty_set_for_unknown_words_and_null_for_no_text()
        {
            var classifier = Classifier.Create();
            var none = classifier.Predict("bàn ghế");
            Assert.Equal(0, none.Predict);
            Assert.Null(none.Results);
            Assert.Equal(0, classifier.ToTable(none).Rows.Count);
            Assert.Null(classifier.Predict(""));
        }
    }
}
