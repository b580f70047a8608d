namespace App2 { internal delegate void KeyboardHookHandler(object sender, ref InputState state); }
