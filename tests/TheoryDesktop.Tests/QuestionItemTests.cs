/*
 * Tests how QuestionItem.Parse turns loosely shaped question JSON into a QuestionItem. Covered are
 * the accepted answer formats, field names in either case, the fallback options for judgement
 * questions, the default type, and how image, audio and explanation fields are resolved.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Models;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>QuestionItem.Parse：答案写法、判断题选项、图片与语音地址、字段名兼容</summary>
    public class QuestionItemTests
    {
        private static QuestionItem Parse(string json) => QuestionItem.Parse(JObject.Parse(json));

        [Theory]
        [InlineData("2", new[] { 2 })]
        [InlineData("2，4", new[] { 2, 4 })]
        [InlineData("AC", new[] { 1, 3 })]
        [InlineData("134", new[] { 1, 3, 4 })]
        [InlineData("5,1,1", new[] { 1 })]
        [InlineData("", new int[0])]
        public void AnswerForms(string raw, int[] expected)
        {
            Assert.Equal(expected, Parse("{id:'1',question:'q',type:3,answertrue:'" + raw + "'}").CorrectAnswers);
        }

        [Fact]
        public void JudgementOptionsFallBack_AndUnknownTypeIsSingle()
        {
            // Capitalized field names are read too. A judgement question without options gets
            // 正确/错误 plus two blank slots, and answer 2 is shown as B.
            var judge = Parse("{ID:'7',Question:'q',Type:1,AnswerTrue:'2'}");
            Assert.Equal(new[] { "正确", "错误", "", "" }, judge.Options);
            Assert.Equal("B", judge.CorrectText);
            // An empty selection is not correct.
            Assert.False(judge.Check(new List<int>()));

            // Without id, intNumber becomes the Id, and a missing type is treated as single
            // choice.
            var noType = Parse("{intNumber:'88',question:'q',answertrue:'1'}");
            Assert.Equal("88", noType.Id);
            Assert.Equal("单选题", noType.TypeName);
        }

        [Fact]
        public void MediaAndAudioUrls()
        {
            // A relative mediaUrl is joined to the picture base, an http media_url is turned into
            // https, and a blank value gives an empty string.
            Assert.Equal("https://questions.example/edu/questionpic/a.jpg", Parse("{id:'1',mediaUrl:'a.jpg'}").ImageUrl);
            Assert.Equal("https://cdn.example/b.png", Parse("{id:'1',media_url:'http://cdn.example/b.png'}").ImageUrl);
            Assert.Equal("", Parse("{id:'1',mediaUrl:'  '}").ImageUrl);

            // An explicit audio URL is kept; otherwise one is built from the id, such as q_5.mp3
            // for id 5.
            Assert.Equal("https://a.example/x.mp3", Parse("{id:'5',questionAudio:'https://a.example/x.mp3'}").AudioUrl);
            Assert.Equal("https://assets.example/audio/question/q_5.mp3", Parse("{id:'5'}").AudioUrl);
            // A null explain falls back to conciseExplain.
            Assert.Equal("解析", Parse("{id:'5',explain:null,conciseExplain:'解析'}").Explain);
        }
    }
}
