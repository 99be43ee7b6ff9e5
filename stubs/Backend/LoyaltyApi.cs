// Stand-in for the loyalty REST API the app's Loyalty class calls (cards, accounts, points, vouchers,
// challenges, prizes, stores, brands, content pages, surveys): every path, query name and body as
// Loyalty.cs builds them, answered from LoyaltyState. Each call must carry the seeded app's
// StoreExternalId and TokenApp headers; the AccessToken header names the client.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Backend
{
    /// <summary>
    /// Map registers every route through the local On helper, which reads the whole body, takes a
    /// lock on the shared LoyaltyState, checks the app headers and resolves the AccessToken client
    /// before running the handler on a Call wrapper, so handlers never run at the same time and
    /// each one reads and changes state directly. Handlers answer with BackendServer.Json, either
    /// the result or a Message (plus an ErrorCode for promotion codes) with an HTTP status. Codes
    /// and texts that would go to a phone or e-mail are only appended to state.Outbox. Static
    /// helpers shape the shared answers: Info and Registered for the card record, Page for paged
    /// lists, Transaction for purchases and Pick for translated texts.
    /// </summary>
    public static class LoyaltyApi
    {
        private static readonly string[] ConsentNames =
        {
            "ACEITA_POLITICA_PRIVACIDADE", "ACEITA_TELEFONE_PRIVACIDADE", "ACEITA_SMS_PRIVACIDADE", "ACEITA_EMAIL_PRIVACIDADE", "ACEITA_POSTAL_PRIVACIDADE",
            "ACEITA_POLITICA_MARKETING", "ACEITA_TELEFONE_MARKETING", "ACEITA_SMS_MARKETING", "ACEITA_POSTAL_MARKETING", "ACEITA_EMAIL_MARKETING"
        };

        /// <summary>
        /// One request: its query (null for a missing name), its body and the client of its AccessToken.
        /// </summary>
        private class Call
        {
            public IQueryCollection Query;
            public string Body;
            public LoyaltyClientRecord Client;

            public string Q(string name) => Query.TryGetValue(name, out var value) ? value.ToString().Trim() : null;
            public int Int(string name, int fallback) => int.TryParse(Q(name), out var value) && value > 0 ? value : fallback;
            public bool Flag(string name) => string.Equals(Q(name), "true", StringComparison.OrdinalIgnoreCase);
            public JObject Json => string.IsNullOrWhiteSpace(Body) ? new JObject() : JsonConvert.DeserializeObject<JObject>(Body);
        }

        private static IResult Fail(int status, string message) => BackendServer.Json(new { Message = message }, status);
        private static IResult VoucherFail(int errorCode, string message) => BackendServer.Json(new { ErrorCode = errorCode, Message = message }, 400);

        public static void Map(WebApplication app, LoyaltyState state)
        {
            // client: the call needs a known AccessToken.
            void On(string method, string path, bool client, Func<Call, IResult> handler)
            {
                app.MapMethods(path, new[] { method }, async (HttpContext context) =>
                {
                    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    var headers = context.Request.Headers;
                    lock (state)
                    {
                        if (headers["StoreExternalId"].ToString() != state.App.StoreExternalId.ToString() || headers["TokenApp"].ToString() != state.App.TokenApp)
                            return Fail(401, "Aplicação não autorizada.");
                        var who = state.ClientByToken(headers["AccessToken"].ToString());
                        if (client && who == null)
                            return Fail(401, "Sessão inválida.");
                        return handler(new Call { Query = context.Request.Query, Body = body, Client = who });
                    }
                });
            }

            LoyaltyClientRecord ByPhone(string phone, string country)
            {
                country = Country(country);
                return string.IsNullOrEmpty(phone) ? null : state.Clients.FirstOrDefault(c => c.Telefone == phone && (country == null || Country(c.CountryCode) == country));
            }
            string Send(string to, string text, string code, string hash = null)
            {
                state.Outbox.Add(new LoyaltyMessage { To = to, Text = text + (string.IsNullOrEmpty(hash) ? "" : "\n" + hash), Code = code });
                return code;
            }
            decimal Rounded(decimal value) => Math.Round(value * state.App.DailyVoucherRate, 2);

            // ---- account and card
            On("GET", "Account/GetCardInfo", true, call => BackendServer.Json(Info(call.Client)));
            On("PUT", "Account/UserInfo", true, call =>
            {
                var error = Apply(state, call.Client, call.Json);
                return error != null ? Fail(409, error) : BackendServer.Json(Registered(call.Client));
            });
            On("GET", "Account/ChangeAccountEmail", true, call =>
            {
                var email = call.Q("NewEmail");
                if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                    return Fail(400, "E-mail inválido.");
                if (state.ClientByEmail(email) is LoyaltyClientRecord other && other != call.Client)
                    return Fail(409, "O e-mail já pertence a outro cartão.");
                call.Client.Email = email;
                return BackendServer.Json(true);
            });
            On("GET", "Card/GetCardAndToken", false, call =>
            {
                var client = state.ClientByCardOrPhone(call.Q("codCard"));
                return client == null ? Fail(404, "Cartão desconhecido.") : BackendServer.Json(new { CodCard = client.CodCartao, client.AccessToken });
            });
            IResult Register(Call call, string card)
            {
                var body = call.Json;
                var phone = body.Value<string>("Telemovel")?.Trim();
                if (string.IsNullOrEmpty(card))
                    return Fail(400, "Sem número de cartão disponível.");
                if (state.Clients.Any(c => c.CodCartao == card) || (!string.IsNullOrEmpty(phone) && state.Clients.Any(c => c.Telefone == phone)))
                    return Fail(409, "Este número já tem cartão.");
                var client = new LoyaltyClientRecord
                {
                    Id = state.Clients.Select(c => c.Id).DefaultIfEmpty().Max() + 1,
                    CodCartao = card,
                    AccessToken = Guid.NewGuid().ToString("N"),
                    Password = string.IsNullOrEmpty(body.Value<string>("Password")) ? null : body.Value<string>("Password")
                };
                var error = Apply(state, client, body);
                if (error != null)
                    return Fail(409, error);
                state.Clients.Add(client);
                return BackendServer.Json(Registered(client));
            }
            On("POST", "Account/Register", false, call =>
            {
                var lower = long.TryParse(call.Q("lowerLimitCard"), out var low) ? low : state.App.CardLowerLimit;
                var higher = long.TryParse(call.Q("higherLimitCard"), out var high) ? high : state.App.CardHigherLimit;
                var taken = state.Clients.Select(c => c.CodCartao).ToHashSet();
                var card = lower;
                while (card <= higher && taken.Contains(card.ToString()))
                    card++;
                return Register(call, card <= higher ? card.ToString() : null);
            });
            On("POST", "AccountWithPhone/Register", false, call => Register(call, call.Json.Value<string>("Telemovel")?.Trim()));
            On("POST", "Account/SetPassword", true, call =>
            {
                var password = call.Query["password"].ToString();
                if (string.IsNullOrEmpty(password))
                    return Fail(400, "Palavra-passe vazia.");
                call.Client.Password = password;
                return BackendServer.Json(true);
            });
            On("PUT", "Account/ChangePassword", true, call =>
            {
                var body = call.Json;
                if (call.Client.Password == null || body.Value<string>("currentPassword") != call.Client.Password)
                    return Fail(400, "A palavra-passe atual está errada.");
                if (string.IsNullOrEmpty(body.Value<string>("newPassword")))
                    return Fail(400, "Palavra-passe vazia.");
                call.Client.Password = body.Value<string>("newPassword");
                return BackendServer.Json(true);
            });
            On("PUT", "Account/ChangePasswordWithCode", false, call =>
            {
                var body = call.Json;
                var client = state.ClientByCardOrPhone(body.Value<string>("codCard"));
                if (client?.ResetCode == null || body.Value<string>("currentPassword") != client.ResetCode)
                    return Fail(400, "Código inválido.");
                if (string.IsNullOrEmpty(body.Value<string>("newPassword")))
                    return Fail(400, "Palavra-passe vazia.");
                client.Password = body.Value<string>("newPassword");
                client.ResetCode = null;
                return BackendServer.Json(true);
            });
            // "0" when the phone (or e-mail) has a card, else a new code sent to confirm it;
            // authtype=2 sends a sign-in code to an existing client.
            On("GET", "AccountWithPhone/SecurityValidationCode", false, call =>
            {
                var phone = call.Q("telemovel");
                if (string.IsNullOrEmpty(phone))
                    return Fail(400, "Telemóvel em falta.");
                var client = ByPhone(phone, call.Q("countrycode"));
                var code = NewCode(call.Int("pinSize", 4));
                if (call.Q("authtype") == "2")
                {
                    if (client == null)
                        return Fail(404, "Telemóvel sem cartão.");
                    client.ResetCode = Send(phone, $"O seu código de acesso é {code}.", code, call.Q("hash"));
                    return BackendServer.Json(code);
                }
                return BackendServer.Json(client != null ? "0" : Send(phone, $"O seu código de validação é {code}.", code, call.Q("hash")));
            });
            On("GET", "Account/SecurityValidationCode", false, call =>
            {
                var email = call.Q("email");
                if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                    return Fail(400, "E-mail inválido.");
                var code = NewCode(4);
                return BackendServer.Json(state.ClientByEmail(email) != null ? "0" : Send(email, $"O seu código de validação é {code}.", code));
            });
            IResult Reset(LoyaltyClientRecord client, string to, int size, string text, string hash = null)
            {
                if (client == null)
                    return Fail(404, "Cliente desconhecido.");
                var code = NewCode(size);
                client.ResetCode = Send(to, string.Format(text, code, client.CodCartao), code, hash);
                return BackendServer.Json(true);
            }
            On("GET", "Account/ResetPasswordSMS", false, call => Reset(ByPhone(call.Q("phone"), null), call.Q("phone"), call.Int("ResetLength", 4), "O código para repor a palavra-passe é {0}.", call.Q("hash")));
            On("GET", "Account/ResetPasswordCardSMS", false, call => Reset(ByPhone(call.Q("phone"), call.Q("CountryCode")), call.Q("phone"), 4, "Cartão {1}: o código para repor a palavra-passe é {0}."));
            On("GET", "Account/ResetPassword", false, call => Reset(state.ClientByEmail(call.Q("email")), call.Q("email"), 6, "Para repor a palavra-passe do cartão {1}, use o código {0}."));
            On("POST", "Account/SendLinkEmailAccountToken", true, call =>
            {
                var email = call.Json.Value<string>("email")?.Trim();
                if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                    return Fail(400, "E-mail inválido.");
                if (state.ClientByEmail(email) is LoyaltyClientRecord other && other != call.Client)
                    return Fail(409, "O e-mail já pertence a outro cartão.");
                call.Client.PendingEmail = email;
                Send(email, $"Foi pedido associar este e-mail ao cartão {call.Client.CodCartao}. Defina a palavra-passe na aplicação para concluir.", null);
                return BackendServer.Json(true);
            });
            On("POST", "Account/LinkAccountPassword", true, call =>
            {
                var body = call.Json;
                if (call.Client.PendingEmail == null || body.Value<string>("CardNumber") != call.Client.CodCartao || string.IsNullOrEmpty(body.Value<string>("Password")))
                    return Fail(400, "Não há e-mail por associar a este cartão.");
                call.Client.Email = call.Client.PendingEmail;
                call.Client.PendingEmail = null;
                call.Client.Password = body.Value<string>("Password");
                return BackendServer.Json(true);
            });
            On("GET", "Card/CardAvailable", false, call =>
            {
                if (string.IsNullOrEmpty(call.Q("card")))
                    return Fail(400, "Cartão em falta.");
                return state.Clients.Any(c => c.CodCartao == call.Q("card")) ? Fail(409, "Cartão já atribuído.") : BackendServer.Json(true);
            });
            On("POST", "Card/ChangeCardNumber", true, call =>
            {
                var card = call.Q("newCardNumber");
                if (string.IsNullOrEmpty(card))
                    return Fail(400, "Cartão em falta.");
                if (state.Clients.Any(c => c.CodCartao == card && c != call.Client))
                    return Fail(409, "Cartão já atribuído.");
                call.Client.CodCartao = card;
                return BackendServer.Json(card);
            });
            On("POST", "Card/Login", false, call =>
            {
                // The card and the password come in the form body.
                var form = new FormCollection(QueryHelpers.ParseQuery(call.Body));
                var client = state.ClientByCardOrPhone(form["card"].ToString());
                if (client?.Password == null || client.Password != form["password"].ToString())
                    return Fail(401, "Cartão ou palavra-passe errados.");
                return BackendServer.Json(new { CodCard = client.CodCartao, client.AccessToken });
            });
            On("GET", "Card/GetCardForEmail", false, call =>
            {
                var client = state.ClientByEmail(call.Q("Email"));
                return client == null ? Fail(404, "E-mail desconhecido.") : BackendServer.Json(client.Telefone ?? client.CodCartao);
            });
            On("GET", "Card/GetCardForPhone", false, call =>
            {
                var client = ByPhone(call.Q("Phone"), call.Q("CountryCode"));
                return client == null ? Fail(404, "Telemóvel desconhecido.") : BackendServer.Json(client.CodCartao);
            });
            On("GET", "card/ExternalCardList", true, call => BackendServer.Json(call.Client.ExternalCards.Select(card => new { EXTERNAL_CARD = card })));
            On("POST", "card/LinkExternalCard", true, call =>
            {
                var card = call.Q("externalCard");
                if (string.IsNullOrEmpty(card))
                    return Fail(400, "Cartão em falta.");
                if (state.Clients.Any(c => c.ExternalCards.Contains(card)))
                    return Fail(409, "Cartão já associado.");
                call.Client.ExternalCards.Add(card);
                return BackendServer.Json(true);
            });
            On("GET", "Card/GetCardMBway", true, call => BackendServer.Json(call.Client.MbWay));
            On("POST", "Card/SetCardMBway", true, call =>
            {
                if (!bool.TryParse(call.Q("MbWay"), out var value))
                    return Fail(400, "Valor inválido.");
                call.Client.MbWay = value;
                return BackendServer.Json(true);
            });
            On("GET", "Card/GetCardPayInformation", true, call => BackendServer.Json(new { mbway = call.Client.MbWay, qrcoderansom = call.Client.QrCodeRansom }));
            On("POST", "Card/SetCardPayInformation", true, call =>
            {
                var body = call.Json;
                call.Client.MbWay = body.Value<bool?>("mbway") ?? call.Client.MbWay;
                call.Client.QrCodeRansom = body.Value<bool?>("qrcoderansom") ?? call.Client.QrCodeRansom;
                return BackendServer.Json(true);
            });
            On("POST", "Card/ForgetCard", true, call => BackendServer.Json(state.Clients.Remove(call.Client)));

            // ---- questionnaire and surveys
            On("GET", "Account/GetQuestionsAndAnswers", true, call => BackendServer.Json(new
            {
                Questions = state.Questionnaire["Questions"],
                Options = state.Questionnaire["Options"],
                ChoiceAnswers = call.Client.ChoiceAnswers.Select(a => WithCard(a, call.Client)),
                FreeTextAnswers = call.Client.FreeTextAnswers.Select(a => WithCard(a, call.Client))
            }));
            On("POST", "Account/SaveQuestionsAndAnswers", true, call =>
            {
                var body = call.Json;
                var choices = (body["ChoiceAnswers"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                var texts = (body["FreeTextAnswers"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                var questions = state.Questionnaire["Questions"].Cast<JObject>().ToList();
                JObject QuestionOf(JToken answer) => questions.FirstOrDefault(q => (decimal)q["Code"] == (decimal)(answer["QuestionCode"] ?? answer["Code"]) && (decimal)q["GroupCode"] == (decimal)answer["GroupCode"]);
                if (choices.Concat(texts).Any(a => QuestionOf(a) == null)
                    || choices.Any(a => !state.Questionnaire["Options"].Any(o => (decimal)o["QuestionCode"] == (decimal)a["QuestionCode"] && (decimal)o["GroupCode"] == (decimal)a["GroupCode"] && (decimal)o["Number"] == (decimal)a["OptionNumber"]))
                    || texts.Any(a => !(bool)QuestionOf(a)["AllowsFreetext"]))
                    return Fail(400, "Resposta a uma pergunta ou opção desconhecida.");
                var answered = (body["Questions"] as JArray ?? new JArray()).Select(QuestionOf).Concat(choices.Concat(texts).Select(QuestionOf)).Where(q => q != null).Distinct().ToList();
                foreach (var question in answered)
                {
                    var chosen = choices.Count(a => QuestionOf(a) == question);
                    if (chosen > (decimal)question["MaxAnswers"] || chosen + texts.Count(a => QuestionOf(a) == question) < (decimal)question["MinAnswers"])
                        return Fail(400, $"Número de respostas inválido: {question["Text"]}");
                }
                call.Client.ChoiceAnswers.RemoveAll(a => answered.Contains(QuestionOf(a)));
                call.Client.FreeTextAnswers.RemoveAll(a => answered.Contains(QuestionOf(a)));
                call.Client.ChoiceAnswers.AddRange(choices.Select(a => new JObject { ["QuestionCode"] = a["QuestionCode"], ["GroupCode"] = a["GroupCode"], ["OptionNumber"] = a["OptionNumber"] }));
                call.Client.FreeTextAnswers.AddRange(texts.Select(a => new JObject { ["QuestionCode"] = a["QuestionCode"], ["GroupCode"] = a["GroupCode"], ["Text"] = a["Text"] }));
                return BackendServer.Json(true);
            });
            On("GET", "Surveys", false, call =>
            {
                var survey = state.Surveys.FirstOrDefault(s => (string)s["Id"] == call.Q("id"));
                if (survey == null)
                    return Fail(404, "Questionário desconhecido.");
                var result = (JObject)survey.DeepClone();
                result["Perguntas"] = new JArray(survey["Perguntas"].OrderBy(p => (int)p["Ordem"]).Select(p => new JObject
                {
                    ["Id"] = p["Id"],
                    ["PerguntaTipo"] = p["PerguntaTipo"],
                    ["Ordem"] = p["Ordem"],
                    ["Traducoes"] = new JArray(new JObject { ["Texto"] = Pick((JObject)p["Textos"], call.Q("idioma")) })
                }));
                return BackendServer.Json(result);
            });
            On("POST", "Surveys/Bulk", true, call =>
            {
                var body = call.Json;
                if (body.Value<string>("CodCartao") != call.Client.CodCartao)
                    return Fail(403, "Cartão diferente do da sessão.");
                var answers = (body["Respostas"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                if (answers.Count == 0)
                    return Fail(400, "Sem respostas.");
                foreach (var answer in answers)
                {
                    var question = state.Surveys.SelectMany(s => s["Perguntas"]).FirstOrDefault(p => (int)p["Id"] == (int)answer["IDPergunta"]);
                    var rating = answer.Value<int?>("Classificacao");
                    if (question == null
                        || ((int)question["PerguntaTipo"] == 3 && (rating == null || rating < 1 || rating > 5))
                        || ((int)question["PerguntaTipo"] == 2 && string.IsNullOrWhiteSpace(answer.Value<string>("RespostaLivre"))))
                        return Fail(400, "Resposta inválida.");
                }
                call.Client.SurveyAnswers.AddRange(answers.Select(a => { a["Data"] = DateTime.Now; return a; }));
                return BackendServer.Json(true);
            });

            // ---- stores, brands and content pages
            On("GET", "Stores/v2/all", false, call =>
            {
                var company = int.TryParse(call.Q("codEmpresa"), out var value) ? value : (int?)null;
                var stores = state.Stores.Where(s => company == null || (int)s["cod_empresa"] == company).ToList();
                return Page(call, stores.Select(s => { var store = (JObject)s.DeepClone(); store.Remove("cod_empresa"); return store; }).ToList(), 20);
            });
            On("GET", "Brands/getall", false, call => BackendServer.Json(new
            {
                Items = state.Brands.Select(b =>
                {
                    var brand = (JObject)b.DeepClone();
                    brand.Remove("Nomes");
                    brand["Traducoes"] = new JArray(new JObject { ["Nome"] = Pick((JObject)b["Nomes"], call.Q("idioma")) });
                    return brand;
                })
            }));
            On("GET", "Cms", false, call => BackendServer.Json(new
            {
                Items = state.Cms
                    .Where(p => p["Cartoes"] == null || p["Cartoes"].Values<string>().Contains(call.Q("codCard")))
                    .OrderBy(p => (int)p["ParentId"]).ThenBy(p => (int)p["Ordem"])
                    .Select(p =>
                    {
                        var page = (JObject)p.DeepClone();
                        page.Remove("Cartoes");
                        page["Traducoes"] = new JArray(Pick((JObject)p["Traducoes"], call.Q("idioma")).DeepClone());
                        var parent = state.Cms.FirstOrDefault(x => (int)x["Id"] == (int)p["ParentId"]);
                        page["ParentName"] = parent == null ? null : Pick((JObject)parent["Traducoes"], call.Q("idioma"))["Titulo"];
                        return page;
                    })
            }));

            // ---- points, ranking, statistics, transactions
            On("GET", "GetPoints", true, call => BackendServer.Json(call.Client.Points));
            On("GET", "GetConvertedPoints", true, call => BackendServer.Json(call.Client.Points * state.App.EurosPerPoint));
            On("GET", "Ranking/Position", true, call => BackendServer.Json(new
            {
                Position = state.Clients.Count(c => c.Points > call.Client.Points) + 1,
                call.Client.Points,
                PointsToTop = state.Clients.Max(c => c.Points) - call.Client.Points
            }));
            IResult Statistic(LoyaltyClientRecord client, bool discounts) => BackendServer.Json(new
            {
                PointsEarned = (double)client.Transactions.Sum(t => t.Pontos),
                PointsRedeemed = (double)(client.Transactions.Sum(t => t.Pontos_resgatados) + client.PrizeRedemptions.Sum(r => (int)r["Pontos"])),
                NRedeemed = discounts ? client.Vouchers.Count(v => v.DATA_RESGATE != null) : client.Transactions.Sum(t => t.Premios_resgatados) + client.PrizeRedemptions.Sum(r => (int)r["Quantidade"]),
                Discount = (double)client.Transactions.Sum(t => t.Desconto)
            });
            On("GET", "card/CardStatistic", true, call => Statistic(call.Client, false));
            On("GET", "card/CardStatisticDiscounts", true, call => Statistic(call.Client, true));
            On("GET", "Transactions/CardTransactions", true, call =>
            {
                var list = call.Client.Transactions.AsEnumerable();
                if (decimal.TryParse(call.Q("transactionID"), NumberStyles.Number, CultureInfo.InvariantCulture, out var id))
                    list = list.Where(t => t.COD_TRANSACCAO == id);
                if (DateTime.TryParseExact(call.Q("startDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
                    list = list.Where(t => t.DATAHORA >= start);
                return Page(call, list.OrderByDescending(t => t.DATAHORA).Select(t => Transaction(t, call.Flag("Items"), call.Flag("ItemsDetails"))).ToList(), 10);
            });
            On("GET", "Transactions/CardTransactionsTopDays", true, call =>
            {
                var days = call.Client.Transactions.GroupBy(t => t.DATAHORA.Date).OrderByDescending(g => g.Key).Take(call.Int("TopDays", 10)).ToList();
                return BackendServer.Json(new
                {
                    Resume = days.Select(g => new { DATA = g.Key, VALOR_PAGO = g.Sum(t => (decimal)t.Valor_pago), VALES_DESCONTO_GANHO = Rounded(g.Sum(t => (decimal)t.Valor_pago)) is var earned && earned > 0 ? earned : (decimal?)null }),
                    Transactions = days.SelectMany(g => g).OrderByDescending(t => t.DATAHORA).Select(t => Transaction(t, false, false))
                });
            });
            // A printed purchase registered on the card: its points, and a step in the purchase challenges.
            On("POST", "Transactions", true, call =>
            {
                var printed = state.QrTransactions.FirstOrDefault(t => t.QrCode == call.Q("id"));
                if (printed == null)
                    return BackendServer.Json(new { StatusCode = 1, StatusMessage = "Código QR desconhecido." });
                if (printed.RegisteredBy != null)
                    return BackendServer.Json(new { StatusCode = 2, StatusMessage = "Esta compra já foi registada." });
                printed.RegisteredBy = call.Client.Id;
                var transaction = JObject.FromObject(printed).ToObject<LoyaltyTransactionRecord>();
                transaction.RegisteredBy = null;
                transaction.DATAHORA = DateTime.Now;
                transaction.Pontos = (int)Math.Floor(transaction.Valor_pago * state.App.PointsPerEuro);
                call.Client.Transactions.Add(transaction);
                call.Client.Points += transaction.Pontos;
                foreach (var challenge in state.Challenges.Where(c => (int)c["ChallengeType"] == 3))
                {
                    call.Client.ChallengeProgress.TryGetValue((long)challenge["Id"], out var progress);
                    call.Client.ChallengeProgress[(long)challenge["Id"]] = progress + 1;
                    if ((progress + 1) % Math.Max(1, (int)challenge["TargetCount"]) == 0)
                        call.Client.Points += (int)challenge["PrizePoints"];
                }
                return BackendServer.Json(new { StatusCode = 0, StatusMessage = "Compra registada." });
            });

            // ---- vouchers
            void Activate(LoyaltyClientRecord client, LoyaltyVoucher voucher)
            {
                // One voucher is used at a time: the chosen one is the only active one.
                client.Vouchers.ForEach(v => v.INACTIVO = v != voucher);
            }
            On("GET", "Vouchers/PromotionVoucherClientList", true, call => BackendServer.Json(call.Client.Vouchers.Where(v => v.COD_PROMO != null).Select(v => new
            {
                v.COD_VALE,
                v.VOUCHER,
                v.DATA,
                v.DATA_VALIDADE,
                ESTADO = v.DATA_RESGATE != null ? 0 : v.Expired ? -1 : v.INACTIVO ? 1 : 2,
                v.VALOR,
                v.COD_TIPOVALE,
                v.NOME,
                v.TEXTO_VALE,
                v.DESCRICAO
            })));
            On("GET", "Vouchers/VoucherClientList", true, call => BackendServer.Json(call.Client.Vouchers.Where(v => v.Usable).OrderBy(v => v.DATA_VALIDADE)));
            On("GET", "Vouchers/VoucherClientListRedeemed", true, call => BackendServer.Json(call.Client.Vouchers.Where(v => v.DATA_RESGATE != null).OrderByDescending(v => v.DATA_RESGATE).Take(call.Int("Top", 10))));
            On("GET", "Vouchers/VoucherClientListJalbevia", true, call =>
            {
                var today = call.Client.Transactions.Where(t => t.DATAHORA.Date == DateTime.Today).Sum(t => (decimal)t.Valor_pago);
                return BackendServer.Json(new
                {
                    VoucherUnderConstruction = new { ComprasAcumuladasDia = today, ValeDesconto = Rounded(today) },
                    Vouchers = call.Client.Vouchers.Where(v => v.Usable).OrderBy(v => v.DATA_VALIDADE),
                    Discounts = (double)call.Client.Transactions.Sum(t => t.Desconto)
                });
            });
            IResult ActivateVoucher(Call call, bool promotion)
            {
                var voucher = call.Client.Vouchers.FirstOrDefault(v => v.COD_VALE.ToString() == call.Q("codVale") && (v.COD_PROMO != null) == promotion);
                if (voucher == null || !voucher.Usable)
                    return Fail(404, "Vale inexistente ou já usado.");
                Activate(call.Client, voucher);
                return BackendServer.Json(true);
            }
            On("POST", "Vouchers/ActiveVoucher", true, call => ActivateVoucher(call, false));
            On("POST", "Vouchers/ActivePromotionVoucher", true, call => ActivateVoucher(call, true));
            // ErrorCode as Loyalty.ActiveVoucherResult numbers it: 1 invalid, 2 already used, 3 limit.
            On("POST", "Vouchers/CreateForExternalVoucher", true, call =>
            {
                var code = call.Q("externalVoucherCode") ?? "";
                var promotion = state.Promotions.FirstOrDefault(p => p.Codes.Keys.Any(k => string.Equals(k, code, StringComparison.OrdinalIgnoreCase)));
                if (promotion == null)
                    return VoucherFail(1, "Código promocional inválido.");
                code = promotion.Codes.Keys.First(k => string.Equals(k, code, StringComparison.OrdinalIgnoreCase));
                if (promotion.Codes[code] != null)
                    return VoucherFail(2, "Código promocional já utilizado.");
                if (call.Client.Vouchers.Count(v => v.COD_PROMO == promotion.COD_PROMO) >= promotion.LimitPerClient)
                    return VoucherFail(3, "Atingiu o limite de vales desta promoção.");
                promotion.Codes[code] = call.Client.Id;
                var voucher = new LoyaltyVoucher
                {
                    COD_VALE = state.Clients.SelectMany(c => c.Vouchers).Select(v => v.COD_VALE).DefaultIfEmpty().Max() + 1,
                    DATA = DateTime.Now,
                    DATA_VALIDADE = DateTime.Today.AddDays(promotion.ValidDays),
                    INACTIVO = true,
                    VALOR = promotion.VALOR,
                    COD_TIPOVALE = promotion.COD_TIPOVALE,
                    DESCRICAO = promotion.DESCRICAO,
                    COD_PROMO = promotion.COD_PROMO,
                    VOUCHER = code,
                    NOME = promotion.NOME,
                    TEXTO_VALE = promotion.TEXTO_VALE
                };
                call.Client.Vouchers.Add(voucher);
                if (string.Equals(call.Q("inactivo"), "false", StringComparison.OrdinalIgnoreCase))
                    Activate(call.Client, voucher);
                return BackendServer.Json(voucher);
            });

            // ---- challenges
            JObject Challenge(LoyaltyClientRecord client, JObject definition)
            {
                var challenge = (JObject)definition.DeepClone();
                var id = (long)definition["Id"];
                var target = Math.Max(1, (int)definition["TargetCount"]);
                client.ChallengeProgress.TryGetValue(id, out var progress);
                challenge.Remove("TrophieId");
                challenge["TargetProgress"] = Math.Min(progress, target);
                challenge["NrTimesCompleted"] = progress / target;
                challenge["IsCompleted"] = progress >= target;
                challenge["available_vouchers"] = client.Vouchers.Count(v => v.cod_desafio == id && v.Usable);
                challenge["ChallengesTrophies"] = new JArray(client.Trophies.Where(t => definition["TrophieId"]?.Type == JTokenType.Integer && (long)t["TrophieId"] == (long)definition["TrophieId"]));
                return challenge;
            }
            On("GET", "Challenges/ChallengesV2", true, call => BackendServer.Json(state.Challenges.Select(c => Challenge(call.Client, c))));
            On("POST", "Challenges/GetChallengeByTrophieId", true, call =>
            {
                var trophies = JsonConvert.DeserializeObject<List<long>>(string.IsNullOrWhiteSpace(call.Body) ? "[]" : call.Body);
                return BackendServer.Json(state.Challenges.Where(c => c["TrophieId"]?.Type == JTokenType.Integer && trophies.Contains((long)c["TrophieId"])).Select(c => Challenge(call.Client, c)));
            });
            bool InviteOpen(LoyaltyClientRecord client, JObject c) => (bool)c["invite_allowed"] && client.Points >= (int)c["invite_min_points"];
            On("GET", "Challenges/GetChallengeInvite", true, call => BackendServer.Json(state.Challenges.Where(c => InviteOpen(call.Client, c)).Select(c => Challenge(call.Client, c))));
            On("POST", "Challenges/RegisterInvite", true, call =>
            {
                var body = call.Json;
                var challengeId = body.Value<long>("ChallengeCode");
                var phone = body.Value<string>("MobilePhone")?.Trim();
                var challenge = state.Challenges.FirstOrDefault(c => (long)c["Id"] == challengeId);
                if (challenge == null || !InviteOpen(call.Client, challenge))
                    return Fail(400, "Este desafio não aceita convites.");
                if (string.IsNullOrEmpty(phone) || state.Clients.Any(c => c.Telefone == phone) || state.Invites.Any(i => (long)i["ChallengeCode"] == challengeId && (string)i["MobilePhone"] == phone))
                    return Fail(409, "Este número já tem cartão ou já foi convidado.");
                if (state.Invites.Count(i => (long)i["ChallengeCode"] == challengeId && (long)i["By"] == call.Client.Id) >= (int)challenge["invite_max"])
                    return Fail(400, "Atingiu o limite de convites.");
                var id = state.Invites.Count + 1;
                state.Invites.Add(new JObject { ["Id"] = id, ["ChallengeCode"] = challengeId, ["MobilePhone"] = phone, ["By"] = call.Client.Id, ["Invite_Name"] = body["Invite_Name"], ["ProposedCardCode"] = body["ProposedCardCode"] });
                Send(phone, $"{call.Client.Nome} convidou-o para o desafio \"{challenge["Title"]}\": {body["URLString"]}", null);
                call.Client.ChallengeProgress.TryGetValue(challengeId, out var progress);
                call.Client.ChallengeProgress[challengeId] = progress + 1;
                return BackendServer.Json(id);
            });

            // ---- prizes
            On("GET", "Prizes/ListAll", false, call => BackendServer.Json(state.Prizes));
            On("POST", "Prizes/RedeemPrizes", true, call =>
            {
                var body = call.Json;
                var wanted = (body["Prizes"] as JArray ?? new JArray()).Select(p => (Prize: state.Prizes.FirstOrDefault(x => (int)x["Code"] == (int)p["CodPremio"]), Quantity: (int)p["Quantidade"])).ToList();
                if (wanted.Count == 0 || wanted.Any(w => w.Prize == null || w.Quantity <= 0))
                    return Fail(400, "Prémio desconhecido.");
                if (wanted.Any(w => (DateTime)w.Prize["Date_Start"] > DateTime.Now || (w.Prize["Date_End"]?.Type == JTokenType.Date && (DateTime)w.Prize["Date_End"] < DateTime.Now)))
                    return Fail(400, "Prémio fora de prazo.");
                if (wanted.Any(w => (int)w.Prize["Stock"] < w.Quantity))
                    return Fail(409, "Prémio esgotado.");
                if (wanted.Any(w => call.Client.PrizeRedemptions.Where(r => (int)r["CodPremio"] == (int)w.Prize["Code"] && (DateTime)r["Data"] > DateTime.Now.AddDays(-(int)w.Prize["Days_Limit_Num_Rebates_Card"])).Sum(r => (int)r["Quantidade"]) + w.Quantity > (int)w.Prize["Num_Rebates_Card"]))
                    return Fail(400, "Atingiu o limite deste prémio por cartão.");
                var points = wanted.Sum(w => (int)w.Prize["Points"] * w.Quantity);
                if (points > call.Client.Points)
                    return Fail(400, "Pontos insuficientes.");
                var store = body.Value<string>("CodLoja");
                if (string.IsNullOrEmpty(store) ? string.IsNullOrWhiteSpace(body.Value<string>("Morada")) : !state.Stores.Any(s => (string)s["cod_loja"] == store))
                    return Fail(400, "Indique uma loja ou a morada de entrega.");
                foreach (var w in wanted)
                {
                    w.Prize["Stock"] = (int)w.Prize["Stock"] - w.Quantity;
                    call.Client.PrizeRedemptions.Add(new JObject { ["CodPremio"] = w.Prize["Code"], ["Quantidade"] = w.Quantity, ["Pontos"] = (int)w.Prize["Points"] * w.Quantity, ["Data"] = DateTime.Now, ["CodLoja"] = store, ["Morada"] = body["Morada"] });
                }
                call.Client.Points -= points;
                return BackendServer.Json(true);
            });
        }

        private static IResult Page(Call call, List<JObject> items, int perPage)
        {
            perPage = call.Int("perPage", perPage);
            var page = call.Int("page", 1);
            return BackendServer.Json(new
            {
                Items = items.Skip((page - 1) * perPage).Take(perPage),
                Page = page,
                PageSize = perPage,
                TotalPages = (items.Count + perPage - 1) / perPage,
                TotalItemCount = items.Count
            });
        }

        private static JObject Transaction(LoyaltyTransactionRecord transaction, bool items, bool details)
        {
            var result = JObject.FromObject(transaction);
            result.Remove("QrCode");
            result.Remove("RegisteredBy");
            if (!items)
                result["Items"] = null;
            if (!details)
                result["ItemsDetails"] = null;
            return result;
        }

        private static JObject Info(LoyaltyClientRecord client)
        {
            var info = new JObject
            {
                ["COD_CARTAO"] = client.CodCartao,
                ["EMAIL"] = client.Email,
                ["NOME"] = client.Nome,
                ["DATA_NASCIMENTO"] = client.BirthDate,
                ["NUMCONTR"] = client.TaxId,
                ["SEXO"] = client.Sex,
                ["TELEFONE"] = client.Telefone,
                ["AccessToken"] = client.AccessToken,
                ["COD_POSTAL"] = client.ZipCode,
                ["LOCALIDADE"] = client.City,
                ["RUA"] = client.Street,
                ["Facebook"] = client.Facebook,
                ["Instagram"] = client.Instagram,
                ["Twitter"] = client.Twitter
            };
            foreach (var name in ConsentNames)
            {
                info[name] = client.Consents.TryGetValue(name, out var value) && value;
            }
            return info;
        }

        /// <summary>
        /// The answer to a registration or profile update: the card's LKA_CLIENTES record.
        /// </summary>
        private static JArray Registered(LoyaltyClientRecord client)
        {
            return new JArray(new JObject { ["Key"] = "LKA_CLIENTES", ["Value"] = Info(client) });
        }

        /// <summary>
        /// Copies the given LoyaltyClient fields (those not null) onto the client; an error text when
        /// the e-mail or phone belongs to another card.
        /// </summary>
        private static string Apply(LoyaltyState state, LoyaltyClientRecord client, JObject body)
        {
            string Text(string name) => body.Value<string>(name)?.Trim();
            var email = Text("Email");
            var phone = Text("Telemovel");
            if (!string.IsNullOrEmpty(email) && state.ClientByEmail(email) is LoyaltyClientRecord other && other != client)
                return "O e-mail já pertence a outro cartão.";
            if (!string.IsNullOrEmpty(phone) && state.Clients.Any(c => c != client && c.Telefone == phone))
                return "O telemóvel já pertence a outro cartão.";
            client.Nome = Text("Nome") ?? client.Nome;
            client.Email = email ?? client.Email;
            client.Telefone = phone ?? client.Telefone;
            client.TaxId = Text("Contribuinte") ?? client.TaxId;
            client.Sex = Text("Sexo") ?? client.Sex;
            client.ZipCode = Text("CP") ?? client.ZipCode;
            client.City = Text("Localidade") ?? client.City;
            client.Street = Text("Rua") ?? client.Street;
            client.Facebook = Text("Facebook") ?? client.Facebook;
            client.Instagram = Text("Instagram") ?? client.Instagram;
            client.Twitter = Text("Twitter") ?? client.Twitter;
            client.CountryCode = Country(Text("INDICATIVO_PAIS")) ?? client.CountryCode;
            var birth = body.Value<DateTime?>("Dn");
            if (birth > DateTime.MinValue)
                client.BirthDate = birth;
            foreach (var name in ConsentNames.Where(n => body[n]?.Type == JTokenType.Boolean))
            {
                client.Consents[name] = (bool)body[name];
            }
            return null;
        }

        private static JObject WithCard(JObject answer, LoyaltyClientRecord client)
        {
            var result = (JObject)answer.DeepClone();
            result["CardCode"] = client.CodCartao;
            return result;
        }

        /// <summary>
        /// The text of the given language, else Portuguese, else the first one.
        /// </summary>
        private static JToken Pick(JObject byLanguage, string language)
        {
            return byLanguage[language ?? ""] ?? byLanguage["pt-PT"] ?? byLanguage.Properties().First().Value;
        }

        /// <summary>
        /// "+351", "00351" and "351" (a "+" unencoded in a query arrives as a space) all give "351".
        /// </summary>
        private static string Country(string code)
        {
            code = code?.Trim().TrimStart('+');
            if (code != null && code.StartsWith("00"))
                code = code.Substring(2);
            return string.IsNullOrEmpty(code) ? null : code;
        }

        private static string NewCode(int size)
        {
            return string.Concat(Enumerable.Range(0, Math.Min(size, 10)).Select(_ => Random.Shared.Next(10)));
        }
    }
}
