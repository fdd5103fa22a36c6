// Scene host: stands in for the engine's scenes and screen. On the engine stand-in (stubs/Unity) it
// builds the objects of the game's two scenes (TitleScene, BattleScene), runs the frame loop, and
// takes the pointer's part as typed commands on standard input:
//   click NAME [N]   the button's onClick (N: the Nth active object of that name, from 1)
//   type NAME TEXT   an input's text, then its onEndEdit
//   select NAME N    a dropdown's value
//   wait SECONDS     runs the frames of that much time
//   show             prints the texts, inputs, dropdowns and open panels on screen
//   quit
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SceneHost
{
    /// <summary>
    /// Runs the scene host: sets up the engine host, loads the title scene, then reads one command
    /// per line and runs frames after each.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The order matters: the host is installed first, then loaders are registered, so the
            // LoadScene call can find TitleScene's builder.
            EngineHost.Install();
            RegisterScenes();
            SceneManager.LoadScene("TitleScene");
            // Frames are stepped until IsReady reports that TitleScene and APIKeyManager have
            // finished Start, before any command is taken.
            EngineHost.RunUntil(TitleSceneBuilder.IsReady, 30f);
            Console.WriteLine("ready (commands: click, type, select, wait, show, quit)");

            string line;
            // The loop ends at end of input or on "quit", with surrounding spaces allowed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine(Do(line));
                // Frames after each command let async handlers finish.
                Frames(0.2f);
            }
            EngineHost.Quit();
        }

        /// <summary>
        /// 二つのシーンの組み立てをSceneManagerに登録する
        /// </summary>
        public static void RegisterScenes()
        {
            SceneManager.RegisterLoader("TitleScene", TitleSceneBuilder.Build);
            SceneManager.RegisterLoader("BattleScene", BattleSceneBuilder.Build);
        }

        /// <summary>
        /// 60fpsのフレームを実時間に合わせて回す（データベースや通信は別スレッドで実時間がかかる）
        /// </summary>
        public static void Frames(float seconds)
        {
            // The stopwatch paces frames to real time, because database and network work runs on
            // other threads in real time.
            var clock = Stopwatch.StartNew();
            // The frame count is seconds × 60, rounded down by the comparison, e.g. 0.2 s runs
            // frames 1 to 12, and 0.01 s runs none.
            for (var frame = 1; frame <= seconds * 60f; frame++)
            {
                EngineHost.Step(1f / 60f);
                // ahead is how many ms the loop is ahead of real time, e.g. frame 30 is due at 500
                // ms, so with 320 ms elapsed it sleeps 180; when behind it does not sleep, so
                // frames catch up.
                var ahead = frame * 1000 / 60 - (int)clock.ElapsedMilliseconds;
                if (ahead > 0)
                {
                    Thread.Sleep(ahead);
                }
            }
        }

        /// <summary>
        /// コマンドを一つ実行し、その結果を返す
        /// </summary>
        public static string Do(string line)
        {
            // Splitting into at most three parts keeps spaces in TEXT, e.g. "type _aiNameInput my
            // model" gives the text "my model".
            var parts = line.Trim().Split(' ', 3);
            var command = parts[0];
            if (command == "show")
            {
                return Show();
            }
            // "wait" without a number falls through to the usage text.
            if (command == "wait" && parts.Length > 1)
            {
                // The invariant culture makes '.' the decimal separator on every locale.
                Frames(float.Parse(parts[1], CultureInfo.InvariantCulture));
                return "ok";
            }
            if (parts.Length < 2 || (command != "click" && command != "type" && command != "select"))
            {
                return "commands: click NAME [N], type NAME TEXT, select NAME N, wait SECONDS, show, quit";
            }
            // N is read only for click; for type and select the third part is text, so they always
            // use the first match.
            var go = Find(parts[1], command == "click" && parts.Length > 2 ? int.Parse(parts[2]) : 1);
            if (go == null)
            {
                return $"no active object named {parts[1]}";
            }
            var text = parts.Length > 2 ? parts[2] : "";
            // When the object is found but lacks the component the command needs, the last branch
            // reports it.
            if (command == "click" && go.GetComponent<Button>() is Button button)
            {
                button.onClick.Invoke();
            }
            else if (command == "type" && go.GetComponent<TMP_InputField>() is TMP_InputField input)
            {
                input.text = text;
                // onEndEdit is invoked by hand so its listeners see the typed text as if the user
                // had left the field.
                input.onEndEdit.Invoke(text);
            }
            else if (command == "select" && go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
            {
                // N is the option index from 0, as Show prints it.
                dropdown.value = int.Parse(text);
            }
            else
            {
                return $"{parts[1]} cannot take {command}";
            }
            return "ok";
        }

        /// <summary>
        /// 名前がnameのアクティブなオブジェクトのうちn番目（シーンの並び順）
        /// </summary>
        public static GameObject Find(string name, int n = 1)
        {
            // Matches are counted in Live's order, e.g. n = 2 gives the second match, and n past
            // the count gives null.
            return Live().Where(go => go.name == name).Skip(n - 1).FirstOrDefault();
        }

        /// <summary>
        /// 画面に出ているもの：テキスト、入力（パスワードは*）、ドロップダウン（選択中は>）、開いているパネル
        /// </summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (var go in Live())
            {
                var name = go.name;
                var parent = go.transform.parent;
                // The first matching kind wins, so e.g. a button is never also listed as a panel.
                if (go.GetComponent<TMP_InputField>() is TMP_InputField input)
                {
                    // Password inputs show one '*' per character, e.g. "abc" as "***".
                    var shown = input.contentType == TMP_InputField.ContentType.Password ? new string('*', input.text.Length) : input.text;
                    sb.AppendLine($"{name}: \"{shown}\"");
                }
                else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown)
                {
                    sb.AppendLine($"{name}:");
                    for (var i = 0; i < dropdown.options.Count; i++)
                    {
                        // Each option is printed with its index, and '>' marks the selected one.
                        sb.AppendLine($"  {(i == dropdown.value ? ">" : " ")} {i} {dropdown.options[i].text}");
                    }
                }
                else if (go.GetComponent<Button>() != null)
                {
                    // The button line takes its text from the first TMP_Text found in the button's
                    // children.
                    var label = go.GetComponentInChildren<TMP_Text>();
                    sb.AppendLine($"{name} [{(label != null ? label.text : "")}]");
                }
                else if (go.GetComponent<TMP_Text>() is TMP_Text label && (parent == null || parent.GetComponent<Button>() == null))
                {
                    sb.AppendLine($"{name}: {label.text}");
                }
                else if (name.Contains("Panel") || name.Contains("Popup") || name.Contains("Window"))
                {
                    sb.AppendLine($"open: {name}");
                }
            }
            // TrimEnd drops the final line break, and a screen with nothing shown gives an empty
            // result.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// アクティブなオブジェクトをルートから子の順にたどる
        /// </summary>
        private static IEnumerable<GameObject> Live()
        {
            // Roots are the objects without a parent, in the order FindObjectsOfType returns them.
            var roots = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null).ToList();
            return roots.SelectMany(root => Walk(root.transform));
        }

        private static IEnumerable<GameObject> Walk(Transform t)
        {
            // An inactive object ends its whole branch, since activeInHierarchy is false for all
            // its descendants.
            if (!t.gameObject.activeInHierarchy)
            {
                yield break;
            }
            // The parent is yielded before its children, so "Nth" in Find counts in depth-first
            // order.
            yield return t.gameObject;
            foreach (Transform child in t)
            {
                foreach (var go in Walk(child))
                {
                    yield return go;
                }
            }
        }
    }
}
