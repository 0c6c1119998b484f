using Xunit;

// 设置文件、PlayerPrefs、端口与 Unity 替身的静态状态为整个进程共享，测试逐个运行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]
