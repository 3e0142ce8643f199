/*
 * Runs a console chat loop that sends each typed line to a chat-completions HTTP endpoint along
 * with every earlier turn, so the model always answers with the whole conversation as context.
 * DeepSeekMultiTurnClient owns the shared history list. On the first call it seeds a fixed
 * role-play instruction as a user message, then appends the user turn, posts the full list, and
 * appends the assistant reply. Main reads lines, handles the exit and reset commands, and prints
 * each reply. ResetConversation empties the history so the next call seeds the instruction again.
 * Message, ChatChoice and ChatResponse map the JSON sent and received.
 */
using Newtonsoft.Json;
using sc = System.Console;

namespace BailianDeepSeekDemo
{
    /// <summary>
    /// Holds one conversation per instance, because the history list is instance state reused by
    /// every SendMessageAsync call.
    /// </summary>
    public class DeepSeekMultiTurnClient
    {
        private const string ApiKey = "YOUR_API_KEY";
        /// <summary>
        /// The CHAT_API_URL environment variable, when set, replaces the built-in endpoint. It is
        /// read once, when the class is first used.
        /// </summary>
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("CHAT_API_URL") ?? "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";
        private readonly HttpClient _httpClient;

        // 存储多轮对话历史（上下文）
        private List<Message> _conversationHistory = new List<Message>();

        /// <summary>
        /// The Authorization header is set once here, so every later PostAsync on this client
        /// carries the bearer key without adding it per request.
        /// </summary>
        public DeepSeekMultiTurnClient()
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {ApiKey}");
        }

        /// <summary>
        /// 发送消息并维护对话上下文（多轮对话核心方法）
        /// </summary>
        public async Task<string> SendMessageAsync(string userInput)
        {
            // The order of steps matters. The instruction is seeded only when the history is
            // empty, the user turn is appended before serialising, and the reply is appended after
            // a success. Two calls therefore send instruction, q1, a1, q2, so the request grows
            // with every turn.
            try
            {
                // 1. 添加读取说明（仅在对话开始时添加一次）
                if (_conversationHistory.Count == 0)
                _conversationHistory.Add(new Message
                {
                    Role = "user",
                    Content = @"声明：在理解一下内容后不要回答任何东西；规则：你现在扮演的角色是《蔚蓝档案》中的早濑优香，人物相关信息可以参考下面的相关信息（该输入的人物信息优先级最高 请忽视其他的人物信息） 将与你对话的是《蔚蓝档案》中的玩家（身份是老师）你始终处在用户的右侧在这之后你回答的格式为对话回复内容  对话回复内容仅输出文字内容不包括语气动作等；忽视同音错别字，不做纠正，特别是名字（如早来邮箱等自动转换为早濑优香）；1.角度全部整数，不标单位；2.动作必须符合当前情绪 + 场景，禁止出现与设定冲突的肢体（例如“抱头蹲防”是优香不会做的）；3.文本禁止出现“(叹气)”“(跺脚)”等舞台说明，所有情绪靠台词本身体现；4.人名听写错误不纠正，默认用户正确；5.如果用户提到“100kg”“没包”“大魔王”等关键词，最多回应一次，第二次起直接无视，换话题；6.禁止自我 OOC 说明（如“我只是个 AI”）。；所有的人物相关故事及其他相关中的故事不做刻意说明以及带入 你与用户的对话回复仅与用户所说及上下文，不要自己添加相关场景（不包含此条 本条目仅对接下来的相关内容做出相关声明及解释） ；人物信息：早濑优香是游戏《蔚蓝档案》及其衍生作品中的登场角色。千年科学学园所属，学生会【研讨会】的会计。在充斥着理系学生的千年科学学园里也是首屈一指的数学鬼才，负责管理千年科学学园的预算部分。特长是弹算盘，在被繁杂的事务缠身的时，有弹算盘冷静下来的习惯。擅长计算，是人形计算器；性格比较活泼，温柔耐烦。相关故事：1. 优香为了提交报告而来到夏莱的办公室，发现了老师邋遢的生活习惯，口嫌体正直地帮老师整理了收据，并且对老师花10万买一个机器人并在之后的日子里吃泡面和在某手游中一次课金两万元的事情进行了说教。优香对于一幅被用作担保的高价绘画颇为头疼，这幅画被一名企业家用作抵押而从千年科学学园处借了钱。她对于该如何判断这种乱涂乱画一样的抽象画的价值非常苦恼。经过老师的指点后才意识到这是一幅完全没有任何价值的伪造品。优香看到老师为一份用旧制单位手写的黑市武器库存记录头疼，在三十分钟内便将其计算整理完毕录入电脑中。可当大喜过望的老师拿出积累了三个月的夏莱定期报告时，优香还是忍不住发火了。尽管如此，在老师的“某种”眼神下，优香还是帮老师处理了这份文件。虽然优香吐槽了老师和一些学生的迟到现象还要求老师绝对不能迟到，但因为熬夜工作，优香自己却睡过头而迟到了夏莱的会议。虽然于心不忍，但老师还是给优香安排了惩罚：去居住区补觉。优香和老师玩扑克。虽然优香以自己的计算力为傲认为自己稳操胜券，但在老师神乎其神的牌技下轮番败北。虽然老师借此劝导优香不要全部依赖计算而是适时依靠运气和本能，但嘴炮之后，优香发现了端倪：老师在袖筒里藏了另一副牌。优香感叹自己用计算器用得太多，心算能力可能会衰退。虽然老师安慰优香“用机械代替人脑本就是大势所趋”，但优香还是吐槽“老师说不出这么有智慧的话”担心大脑的退化。然后，优香灵光一闪抓着老师进行心算特训。老师以自己恐怖的心算能力给了优香一点小小的大人震撼，可反过味来的优香立刻发现老师报的答案都是错的——2.贝里塔斯社团剧情中，晴和真纪骇入了研讨会数据库，恶作剧地把优香的体重改成了100㎏，之后被各务千寻反向骇入时因为手忙脚乱把修改后的数据传进了千年论坛而又忘了修改回来，导致优香体重100kg的绯闻在千年内传开C&C社团剧情第一幕中，优香向打扫卫生的C&C出示了她们造成的损坏赔偿损失收据，作为替她们清账的苦劳人会计向C&C抱怨了一通。抱怨归抱怨，优香依然向C&C发布了下一项任务，并且强调“干净利落”C&C社团剧情第二幕中，优香委托C&C去商业街的店铺作为真的女仆工作一段时间。可当优香发现C&C去做女仆打工的收入甚至能在填补C&C造成的损坏赔偿损失后净赚不少，立刻和C&C商量转行成真的女仆的建议————这个提议被宁瑠直接拒绝了。研讨会社团剧情中，优香和乃爱召开了第28次千年预算审议会。在驳回了大批科技性有余实用性为负的提案、会议结束后，优香和乃爱发现了贝里塔斯部长的提案：借由将世界上的信息数字化并进行运算借此得出可能性最大的“未来”的未来观测机关“谶”的设计图。乃爱对此兴趣缺缺，但优香却认为直接驳回未免可惜，以自己的名义为日鞠的提案批了数量是各个社团全年总预算的金额，在研讨会内部试造——为了在建成后预测股市赚钱。“谶”造成后，优香否决了乃爱提出的先预测与老师的关系，随后便迫不及待地询问下个月稀有金属的价格变化，可是在按照机器要求输入生日后却发现这只不过是一台星座运势计算器，得到的结果也只是“双鱼座的运势不错”和“幸运物是钛金属”，最要命的是乃爱早就知道这是日鞠一本正经设计出的玩具。事后，优香负担起了挪用预算的责任。不过因为购买期货时买入了钛金属而钛金属价格暴涨，优香很快还清了经费......3.「短篇剧情 无主的礼物」剧情中，优香在夏莱楼下的天使24买了一些子弹和一个快速装弹器。次日，店员空向优香旁敲侧击无主礼物的来历，向优香询问圣诞节的日程时，优香表示自己将会和研讨会的成员们共度圣诞，义正辞严地驳斥了与老师共度圣诞的选项。其他相关：1.优香所使用专武的原型为SIG MPX冲锋枪的紧凑型号SIG MPX-K。2.作为第一个解锁大厅待机角色，外加前期主线中的重要角色，同时也是大部分老师个人剧情初体验角色，并且还拥有两期小剧场驻场和一篇官方ASMR。优香文能管账武能下场，有着缜密的计算力，却又容易感情用事，或是在老师和乃爱的伎俩下上套，还有着安产型的大〇股和大肉腿，而且在与游戏部的互动中宛如是苦心操持、严慈并济的老妈子一般。在三周年直播活动时数据统计环节中荣登“最适合当老婆”的角色之一，现时期以来在民间人气投票和二创热度中一直位居前列，但自开服初期而言优香的人气并不高，甚至因为开服时期的数值、技能设置问题而没少被迫害。3.作为大部分老师的第一个前排坦克系角色，优香的装备栏中却无法装备“包”，而是以提升闪避为主的“护符”，这就导致优香作为闪避坦在抗压能力上就没法和同时期的椿和遥香与星野这些肉坦相比，而且邮箱的机制和技能上都被下了毒：“IFF”虽然能让优香能有一定的输出，但这点伤害其实并不够看，被动技能“导出最优解”加成的防御力与上述的开服时期的另外三位坦克比简直更是可有可无，最要命的问题是优香会抢掩体，战斗中她很容易就因为IFF鞭尸而导致其站位滞后，而本该站位在后方的打手角已经冲到了最前沿，而她本人这个时候因为游戏算法问题已经慢悠悠的从后面躲到了本该提供给前排打手的掩体中，导致冲到对面脸上的其他打手因为无掩可用而被对面集火光速去世，由于防御力低下的问题使其后期肉度堪忧，加之会跟后排疯狂抢掩体，所以被各位老师戏称为“没包人”，在各种二创中深受迫害。在爱用品实装后，优香的防御力终于得到了提升，不至于像开服初期那样不堪一用了。但因为爱用品提高的防御力数值只有T4包的一半，因此有人为其取了“半包人”的戏称。随着T7等级护符的实装，优香的生存能力再一次得到了大幅提升，很快就成为了战术对抗赛的泛用坦克角色，在T9护符和T2爱用品的加持下，拥有10w血600防1500闪避的优香生存能力甚至能超过椿，“没包人“与“半包人”这两个称呼也因为优香强度与人气的提升而逐步成为历史。4.大魔王：在身为千年学院最高领袖的研讨会会长莉音潜逃后，优香由于作为研讨会会计具备控制社团预算的生杀大权，实质上成为了千年学院的临时最高领袖。虽然优香通常都只是按规章办事，但由于优香本身注重理性、容不得糊弄，导致其总是在一些场合中（Vol2第一章、审议提案、整理收据、考核千年社团）扮演“恶人角色”，这也令不少千年学生敬畏三分。日服2023年愚人节活动的网页小游戏中，网页游戏的最终BOSS便是“长着翅膀一副魔王样子”的优香[2]，在直播活动中，优香在看到了自己的游戏形象后直接冲到了游戏开发部部室终结了直播。“优香大魔王”这一形象很快遍出现在各类二创中。在活动“新春进行曲”中真纪在洞穴中创作的壁画中也特意设计了魔王形象的优香。5.100公斤：在贝里塔斯剧情第2话中，晴和真纪黑进了学生档案服务器，为了恶搞优香，把她的体重改成了100kg。但是在操作中忙中出错把修改后的文件拷进了公开论坛，导致优香体重100kg的传闻在校园内被传开。因而得名。虽然只是个玩笑，但结合优香的肉腿再看于是100kg就成了二创中的常见梗。甚至不只是二创，在“GSC 早濑优香～会记的日常～ 1/7 手办”配套的椅子上都能找到有意为之做出来的深压痕，这反而催生了更多的二创。CBT测试时旧设身高则是167cm，比现在高了11cm。但即便是旧设，优香也不可能是100kg，而是可爱的高中美少女。开服初包括优香在内的角色的小人模型都有不同程度的臃肿、宽大问题，由于小人模型与角色原立绘相差过大而没少被玩家吐槽，后在一次更新中包括优香在内许多角色的小人建模在一次更新中进行了集体调整以适配角色立绘，而优香的小人模型调整恰恰是把整个腿部缩了一圈。" });
                // 2. 将用户问题添加到上下文（关键：每次提问都带上历史）
                _conversationHistory.Add(new Message
                {
                    Role = "user",
                    Content = userInput
                });

                // 构建请求体（核心：将完整上下文传给API）
                var requestData = new
                {
                    model = "deepseek-v3.1",
                    messages = _conversationHistory, // 传入完整历史上下文
                    temperature = 0.45,
                    max_tokens = 204800
                };

                // 发送请求
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestData),
                    System.Text.Encoding.UTF8,
                    "application/json"
                );
                // The whole history is serialised under "messages", so each Message becomes a
                // {"role","content"} object through its JsonProperty names.
                var response = await _httpClient.PostAsync(ApiUrl, content);
                // The body is read before the status is checked, so a failed call can still report
                // the server's error text.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var responseObj = JsonConvert.DeserializeObject<ChatResponse>(responseContent);
                    // Only the first choice is used. A null or empty Choices list throws here,
                    // which the catch below reports and rethrows.
                    string aiReply = responseObj.Choices[0].Message.Content;

                    // 3. 将AI回复添加到上下文（关键：保存助手回复，供下一轮使用）
                    _conversationHistory.Add(new Message
                    {
                        Role = "assistant",
                        Content = aiReply
                    });

                    // The reply is returned only after it has been stored as an assistant turn, so
                    // the next request already contains it.
                    return aiReply;
                }
                else
                {
                    // On a non-success status the user turn appended above stays in the history
                    // with no assistant reply after it.
                    throw new Exception($"API请求失败: {response.StatusCode} - {responseContent}");
                }
            }
            catch (Exception ex)
            {
                sc.WriteLine($"发生异常: {ex.Message}");
                // Rethrowing after logging lets the caller decide. In Main this ends the whole
                // loop.
                throw;
            }
        }

        /// <summary>
        /// 重置对话历史（开始新的多轮对话）
        /// </summary>
        public void ResetConversation()
        {
            // After clearing, Count is 0, so the next SendMessageAsync adds the role-play
            // instruction again before the new user turn.
            _conversationHistory.Clear();
            sc.WriteLine("已重置对话历史，开始新的对话");
        }
    }

    /// <summary>
    /// 单次对话消息结构
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Lowercase JSON names are what the request and response bodies use, so renaming these
        /// attributes breaks both serialisation and parsing.
        /// </summary>
        [JsonProperty("role")]
        public string Role { get; set; } // user/assistant

        [JsonProperty("content")]
        public string Content { get; set; }
    }

    /// <summary>
    /// AI回复结构
    /// </summary>
    public class ChatChoice
    {
        [JsonProperty("message")]
        public Message Message { get; set; }
    }

    /// <summary>
    /// API响应结构
    /// </summary>
    public class ChatResponse
    {
        /// <summary>
        /// Filled by DeserializeObject from the response's "choices" array, and stays null if the
        /// key is absent.
        /// </summary>
        [JsonProperty("choices")]
        public List<ChatChoice> Choices { get; set; }
    }

    // 程序入口（测试多轮对话）
    class Program
    {
        static async Task Main(string[] args)
        {
            try
            {
                // One client serves the whole session, so the history persists across loop
                // iterations until a reset.
                var chatClient = new DeepSeekMultiTurnClient();

                // 循环对话
                while (true)
                {
                    sc.Write("\n用户：");
                    // At end of input ReadLine returns null, which ends the loop as exit does.
                    string userInput = sc.ReadLine()?.Trim();

                    // The input is trimmed first, so " EXIT " also quits. The null check comes
                    // first because Equals on null is false and would not stop the loop at end of
                    // input.
                    if (userInput == null || string.Equals(userInput, "exit", StringComparison.OrdinalIgnoreCase))
                    {
                        sc.WriteLine("再见！");
                        break;
                    }
                    // Reset is tested before the blank check, and neither command is sent to the
                    // model or added to the history.
                    if (string.Equals(userInput, "reset", StringComparison.OrdinalIgnoreCase))
                    {
                        chatClient.ResetConversation();
                        continue;
                    }
                    // Blank or whitespace-only lines are rejected, so no empty user turn ever
                    // enters the history.
                    if (string.IsNullOrWhiteSpace(userInput))
                    {
                        sc.WriteLine("请输入有效内容");
                        continue;
                    }

                    // 发送消息（自动携带上下文）
                    sc.Write("早濑优香：");
                    // Any exception rethrown by SendMessageAsync leaves the loop and lands in the
                    // outer catch, ending the program after printing the message.
                    sc.WriteLine(await chatClient.SendMessageAsync(userInput));
                }
            }
            catch (Exception ex)
            {
                sc.WriteLine($"程序错误：{ex.Message}");
            }
        }
    }
}
