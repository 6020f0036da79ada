/*
 * Six image states, with NotRead as the zero default before any reading starts.
 */
namespace DiskAnalyzer;

public enum ImageState { NotRead, Reading, Clean, Problems, Virus, Unreadable }
