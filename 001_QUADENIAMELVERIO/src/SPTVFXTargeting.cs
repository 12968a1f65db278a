namespace QUADENIA.MELVERIO {
}
