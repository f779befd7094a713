namespace Quavenia.Domain;
