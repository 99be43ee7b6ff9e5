/*
 * Holds questions, options and answers as separate flat lists, tied together by QuestionCode and
 * GroupCode rather than by nesting. SaveQuestionsAndAnswersRequest sends questions with choice and
 * free-text answers. GetQuestionsAndAnswersResponse returns the same lists plus the options. Every
 * code and count is decimal.
 */
using System.Collections.Generic;

namespace RestaurantApp
{
    public class SaveQuestionsAndAnswersRequest
    {
        public List<OBLEROQuestion> Questions { get; set; }
        public List<OBLEROChoiceAnswer> ChoiceAnswers { get; set; }
        public List<OBLEROFreeTextAnswer> FreeTextAnswers { get; set; }
    }

    public class OBLEROQuestion
    {
        /// <summary>
        /// Code together with GroupCode identifies the question that options and answers point at
        /// through their QuestionCode and GroupCode.
        /// </summary>
        public decimal Code { get; set; }
        public decimal GroupCode { get; set; }
        public decimal Number { get; set; }
        public bool Enabled { get; set; }
        public string Text { get; set; }
        public bool AllowsFreetext { get; set; }
        /// <summary>
        /// MinAnswers and MaxAnswers are only stored, and nothing here counts answers against them.
        /// </summary>
        public decimal MinAnswers { get; set; }
        public decimal MaxAnswers { get; set; }
    }

    public class OBLEROOption
    {
        public decimal QuestionCode { get; set; }
        public decimal GroupCode { get; set; }
        public decimal Number { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Chosen option; OptionNumber matches OBLEROOption.Number for the same question and group.
    /// </summary>
    public class OBLEROChoiceAnswer
    {
        public decimal QuestionCode { get; set; }
        public decimal GroupCode { get; set; }
        public string CardCode { get; set; }
        public decimal OptionNumber { get; set; }
    }

    public class OBLEROFreeTextAnswer
    {
        public decimal QuestionCode { get; set; }
        public decimal GroupCode { get; set; }
        /// <summary>
        /// Each answer carries its own CardCode, so one list can mix answers from several cards.
        /// </summary>
        public string CardCode { get; set; }
        public string Text { get; set; }
    }

    public class GetQuestionsAndAnswersResponse
    {
        public List<OBLEROQuestion> Questions { get; set; }
        public List<OBLEROOption> Options { get; set; }
        public List<OBLEROChoiceAnswer> ChoiceAnswers { get; set; }
        public List<OBLEROFreeTextAnswer> FreeTextAnswers { get; set; }
    }
}
