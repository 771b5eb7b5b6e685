public class ScanNodeProperties : UnityEngine.MonoBehaviour { public int nodeType; }
